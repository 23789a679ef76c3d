/*
 * Converts meter reader difference column behaviors in each performance hub GroupByTable into
 * group-by columns. ApplyChange opens the facility model and the hub document, returning when
 * either is missing, and hands every GroupByTable to ConvertMeterDiffColBehaviorTo69647. That
 * method copies each column's attributes onto a new GroupByColumn, adds it to the table's group-by
 * list and removes the old entry.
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
    [ExportMetadata("Version", "8.1.1.21")]
    public class Milestone_8_1_1_021 : IPackageProjectMilestone
    {
        public void ApplyChange(ProjectPackagePart projectPart, Report userReport)
        {
            if (!FacilityModelPackagePart.TryOpen(projectPart, out var model))
            {
                return;
            }

            var perfHub = model.Document.Elements.FirstOrDefault(x => x.Name == "PerformanceHub");

            if (perfHub != null)
            {
                XNamespace perfNs = "http://schemas.zentelor.net/dotret/v5/performance";

                var performanceHubModel = model.GetElementDocument(perfHub);

                if (performanceHubModel == null)
                {
                    return;
                }

                performanceHubModel.Descendants(perfNs + "GroupByTable").Execute(ConvertMeterDiffColBehaviorTo69647);
            }
        }

        private void ConvertMeterDiffColBehaviorTo69647(XElement groupByTable)
        {
            XNamespace perfNs = "http://schemas.zentelor.net/dotret/v5/performance";
            XNamespace coreNs = "http://schemas.zentelor.net/dotret/v5/core";
            // The target is the first XList under the first GroupByBehavior. Without one, the
            // table is left unchanged, old columns included.
            var cols = groupByTable.Descendants(perfNs + "GroupByBehavior").FirstOrDefault()?.Descendants(coreNs + "XList").FirstOrDefault();

            if (cols == null)
            {
                return;
            }

            // ToList takes a snapshot because each iteration removes the source column's parent
            // from the tree.
            foreach (var meterReaderCol in groupByTable.Descendants(perfNs + "MeterReaderDifferenceColumnBehavior").ToList())
            {
                // Convert
                var element = new XElement(perfNs + "GroupByColumn");
                // Only attributes present on the source are copied, so missing ones are simply
                // absent on the new column; Type is always set afterwards.
                foreach (var attribute in new XName[]
                {
                    "cuid",
                    "Id",
                    "Aggregation",
                    "Name",
                    "CodeName",
                    "TextualUnit",
                    "Unit",
                    "DecimalCount",
                    "DecimalType",
                    "OriginColumn",
                    coreNs + "id"
                })
                {
                    var att = meterReaderCol.Attribute(attribute);

                    if (att != null)
                    {
                        element.SetAttributeValue(attribute, att.Value);
                    }
                }

                element.SetAttributeValue("Type", "69647");

                cols.Add(new XElement(coreNs + "XEntry", element));
                // Removing the parent drops the whole wrapper entry, not just the behavior, once
                // its data has been copied.
                meterReaderCol.Parent.Remove();
            }
        }
    }
}
