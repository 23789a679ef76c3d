/*
 * Moves solar radiation units to their daily form and turns group-by columns that duplicate an
 * existing merge column into merge behaviors. ApplyChange opens the facility model. In the
 * PerformanceHub document it prefixes matching Unit attributes on source columns and location
 * climate data, then runs MergeOutputColumns over the source, fuel, waste and weather tables.
 * Separately, it prefixes the Site climate's solarRadUnit. The perfNs and coreNs fields are shared
 * by ApplyChange and MergeOutputColumns, and each step skips quietly when its element or document
 * is absent.
 */
using ZenteLor.UserReport;
using System.Linq;
using System.Xml.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;

namespace ZenteLor.Packaging.Compatibility
{
    [Export(typeof(IPackageProjectMilestone))]
    [ExportMetadata("Version", "8.1.0.93")]
    public class Milestone_8_1_0_093 : IPackageProjectMilestone
    {
        /// <summary>
        /// Update climate data to daily load
        /// 
        /// Merge groups that will instantly have identical values due to how equipment now resolves the location load setting
        /// </summary>
        /// <param name="projectPart"></param>
        public void ApplyChange(ProjectPackagePart projectPart, Report userReport)
        {
            if (!FacilityModelPackagePart.TryOpen(projectPart, out var model))
            {
                return;
            }

            var performance = model.Document.Elements.FirstOrDefault(x => x.Name == "PerformanceHub");

            if(performance != null)
            {
                var performanceHub = model.GetElementDocument(performance);

                // The null-conditional calls let a missing hub document skip all six passes, and
                // the unit passes run before the table merges.
                performanceHub?.Descendants(perfNs + "SourceColumn").Execute(UpdateSolarRadiationCol);
                performanceHub?.Descendants(perfNs + "LocationClimateData").Execute(UpdateClimateDataList);
                performanceHub?.Descendants(perfNs + "SourceTable").Execute(e => MergeOutputColumns(e, "SourceTable"));
                performanceHub?.Descendants(perfNs + "FuelTable").Execute(e => MergeOutputColumns(e, "FuelTable"));
                performanceHub?.Descendants(perfNs + "WasteTable").Execute(e => MergeOutputColumns(e, "WasteTable"));
                performanceHub?.Descendants(perfNs + "WeatherTable").Execute(e => MergeOutputColumns(e, "WeatherTable"));
            }

            var site = model.Document.Elements.FirstOrDefault(x => x.Name == "Site");

            // Only values beginning with "SolarRadiation." are changed, so "SolarRadiation.X"
            // becomes "DailySolarRadiation.X". The result no longer matches the prefix, so
            // applying the change again leaves it alone.
            void UpdateClimateDataList(XElement element)
            {
                var unit = element.Attribute("Unit");

                if (unit != null && unit.Value.StartsWith("SolarRadiation."))
                {
                    element.SetAttributeValue("Unit", "Daily" + unit.Value);
                }
            }

            // Uses the same prefix rule as UpdateClimateDataList, applied to SourceColumn
            // elements.
            void UpdateSolarRadiationCol(XElement colEle)
            {
                var unit = colEle.Attribute("Unit");

                if (unit != null && unit.Value.StartsWith("SolarRadiation."))
                {
                    colEle.SetAttributeValue("Unit", "Daily" + unit.Value);
                }
            }

            if (site != null)
            {
                XNamespace climNs = "http://schemas.zentelor.net/dotret/v5/climate";
                var siteModel = model.GetElementDocument(site);
                // Only the first Climate element in the climate namespace is updated.
                var siteClimate = siteModel?.Descendants(climNs + "Climate").FirstOrDefault();

                if (siteClimate != null)
                {
                    var unit = siteClimate.Attribute("solarRadUnit");
                    if (unit != null && unit.Value.StartsWith("SolarRadiation."))
                    {
                        siteClimate.SetAttributeValue("solarRadUnit", "Daily" + unit.Value);
                    }
                }
            }
        }

        /// <summary>
        /// These namespaces are shared with MergeOutputColumns, and perfNs is also the one the hub
        /// queries in ApplyChange use.
        /// </summary>
        XNamespace perfNs = "http://schemas.zentelor.net/dotret/v5/performance";
        XNamespace coreNs = "http://schemas.zentelor.net/dotret/v5/core";

        /// <summary>
        /// Merge behaviours such as gross vs net
        /// </summary>
        /// <param name="sourceTable"></param>
        /// <param name="name"></param>
        private void MergeOutputColumns(XElement sourceTable, string name)
        {
            // 1. Get everything to group by and the entities that we will need to merge
            foreach (var groupByColBehavior in sourceTable.Descendants(perfNs + "GroupByBehavior"))
            {
                // ToList takes a snapshot of the group-by columns because a match removes the
                // column's parent from the tree during the loop.
                foreach (var element in groupByColBehavior.Descendants(perfNs + "GroupByColumn").ToList())
                {
                    XElement existingColumn = null;

                    // Gather the merge candidate column
                    foreach (var e in sourceTable.Descendants(perfNs + name + ".Table").Descendants(perfNs + "MergeColumnBehavior"))
                    {
                        if (e.Attribute("CodeName")?.Value == element.Attribute("CodeName")?.Value)
                        {
                            existingColumn = e;
                            break;
                        }
                    }

                    if (existingColumn != null)
                    {
                        // Remove from our collection of GroupByColumn children
                        element.Parent.Remove();
                        // Unlike the candidate search, this looks only at a direct "<name>.Table"
                        // child, then takes the XList of its first Behaviors container.
                        var behaviorList = sourceTable.Element(perfNs + name + ".Table")?.Descendants(perfNs + "BehavioralTable.Behaviors").FirstOrDefault()?.Element(coreNs + "XList");

                        if (behaviorList != null)
                        {
                            // Add a new item to the behaviors that merges
                            var newMergeColumn = new XElement(perfNs + "MergeColumnBehavior");
                            // Identity attributes come from the group-by column. The cuid, Name,
                            // CodeName, Type and Id attributes must be present, or .Value throws
                            // NullReferenceException.
                            newMergeColumn.SetAttributeValue("cuid", element.Attribute("cuid").Value);
                            newMergeColumn.SetAttributeValue("Name", element.Attribute("Name").Value);
                            newMergeColumn.SetAttributeValue("CodeName", element.Attribute("CodeName").Value);
                            newMergeColumn.SetAttributeValue("Type", element.Attribute("Type").Value);
                            newMergeColumn.SetAttributeValue("Id", element.Attribute("Id").Value);

                            if (element.Attribute(coreNs + "id") != null)
                            {
                                newMergeColumn.SetAttributeValue(coreNs + "id", element.Attribute(coreNs + "id").Value);
                            }

                            // Source attributes come from the matched merge column, and that
                            // column's core id, when present, is recorded as OriginColumn.
                            newMergeColumn.SetAttributeValue("SourceTable", existingColumn.Attribute("SourceTable").Value);
                            newMergeColumn.SetAttributeValue("SourceDataColumn", existingColumn.Attribute("SourceDataColumn").Value);

                            if (existingColumn.Attribute(coreNs + "id") != null)
                            {
                                newMergeColumn.SetAttributeValue("OriginColumn", existingColumn.Attribute(coreNs + "id").Value);
                            }

                            // The new behavior is wrapped in an XEntry and appended to the
                            // grandparent of the GroupByBehavior element.
                            groupByColBehavior.Parent.Parent.Add(new XElement(coreNs + "XEntry", newMergeColumn));
                        }
                    }
                }
            }


        }
    }
}
