/*
 * Upgrades the performance document under a facility model's PerformanceHub in three independent
 * passes over its performance-namespace descendants. Event log rows get their EndDate moved one
 * day later. Event log additional columns get a fresh Id and a Name copied from DisplayName. Each
 * FuelRegressionTuple has its comma-separated Regressions attribute replaced by a child list of
 * MultiAnalysisTuple entries. The method returns with nothing changed if the facility part, the
 * hub or its document cannot be obtained.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace ZenteLor.Packaging.Compatibility
{
    [Export(typeof(IPackageProjectMilestone))]
    [ExportMetadata("Version", "8.1.0.41")]
    public class Milestone_8_1_0_041 : IPackageProjectMilestone
    {
        public void ApplyChange(
            ProjectPackagePart projectPart,
            UserReport.Report userReport)
        {
            if (FacilityModelPackagePart.TryOpen(projectPart, out var facilityPart))
            {
                // Get ZenteLor Performance Hub
                var performanceElement = facilityPart.Document.Elements.FirstOrDefault(
                    x => x.Name == "PerformanceHub")
                    ; if (performanceElement is null) { return; }
                // Update ZenteLor Performance XML element
                var ns = XNamespace.Get(@"http://schemas.zentelor.net/dotret/v5/performance");
                var coreNs = XNamespace.Get(@"http://schemas.zentelor.net/dotret/v5/core");

                var document = facilityPart.GetElementDocument(performanceElement)
                ; if (document is null) { return; }

                // Update end date of event log rows.
                document.Descendants(ns + "EventLogRow").Execute(FixEndDate);
                void FixEndDate(XElement rowElement)
                {
                    var endDateString = rowElement.Attribute("EndDate")?.Value;
                    // Rows without an EndDate attribute, or with an empty one, are left as they
                    // are.
                    if (string.IsNullOrEmpty(endDateString))
                    {
                        return;
                    }
                    // RoundtripKind keeps the parsed value's DateTimeKind. Adding a day (for
                    // example 2021-12-31 becomes 2022-01-01) and writing the value back through
                    // LINQ to XML therefore keeps the same UTC, local or unspecified form.
                    var old = XmlConvert.ToDateTime(
                        endDateString, XmlDateTimeSerializationMode.RoundtripKind);
                    rowElement.SetAttributeValue("EndDate", old.AddDays(1));
                }

                // Add new property to event log additional column to identify column.
                document.Descendants(ns + "EventLogAdditionalColumn").Execute(ImplementPerformanceId);
                void ImplementPerformanceId(XElement element)
                {
                    element.SetAttributeValue("Id", Guid.NewGuid());
                    // If DisplayName is absent the value is null, and SetAttributeValue with null
                    // removes any Name attribute instead of adding one.
                    element.SetAttributeValue("Name", element.Attribute("DisplayName")?.Value);
                }

                // Update fuel regression tuple by implementing a list of regressions instead of a string.
                document.Descendants(ns + "FuelRegressionTuple").Execute(fuelRegressionTuple =>
                {
                    // Names are split on commas without trimming, so "A,B" gives two entries with
                    // BaseAnalysis A and B. A missing attribute still yields one entry, because
                    // Split returns a single element.
                    var regressionNames = (fuelRegressionTuple.Attribute("Regressions")?.Value ?? "").Split(',');
                    var regressionTuples = new XElement(ns + "FuelRegressionTuple.Regressions");
                    var regressionXList = new XElement(coreNs + "XList");
                    regressionXList.SetAttributeValue("absCount", 0);
                    // The old string attribute is removed before the list is attached, so the
                    // regression names remain only in the new child element.
                    fuelRegressionTuple.Attributes("Regressions").Remove();
                    foreach (var regressionName in regressionNames)
                    {
                        var regressionTuple = new XElement(coreNs + "XEntry");
                        var multiAnalysisTuple = new XElement(ns + "MultiAnalysisTuple");
                        multiAnalysisTuple.SetAttributeValue("BaseAnalysis", regressionName);
                        regressionTuple.Add(multiAnalysisTuple);
                        regressionXList.Add(regressionTuple);
                    }

                    regressionTuples.Add(regressionXList);
                    fuelRegressionTuple.Add(regressionTuples);
                });
            }
        }
    }
}
