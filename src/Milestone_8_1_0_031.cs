/*
 * Migrates a facility model's performance document by giving every CombinedBaseline element in the
 * performance namespace a new daily result table. ApplyChange opens the facility part, finds the
 * first top-level element named PerformanceHub and loads that element's document. It then hands
 * each CombinedBaseline descendant to a local builder. It returns without changes if the part
 * can't be opened or the hub or its document is absent, and the user report is not written to.
 */
using System;
using System.ComponentModel.Composition;
using System.Linq;
using System.Xml.Linq;

namespace ZenteLor.Packaging.Compatibility
{
    [Export(typeof(IPackageProjectMilestone))]
    [ExportMetadata("Version", "8.1.0.31")]
    public class Milestone_8_1_0_031 : IPackageProjectMilestone
    {
        public void ApplyChange(
            ProjectPackagePart projectPart,
            UserReport.Report userReport)
        {
            // ZenteLor Performance: Combined Baseline Regression is implemented under FacilityModel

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
                document.Descendants(ns + "CombinedBaseline").Execute(baseline =>
                {
                    AddDailyResultTable(baseline, "CombinedBaseline");
                });

                // Builds a property element whose name comes from the regression type, so
                // "CombinedBaseline" gives CombinedBaseline.DailyResultTable. It holds one
                // BehavioralTable and is appended after the baseline's existing children.
                void AddDailyResultTable(XElement baseline, string regressionTypeString)
                {
                    const string dailyResultTable = "DailyResultTable";

                    var daily = new XElement(ns + regressionTypeString + "." + dailyResultTable);

                    // BehavioralTable
                    var behavioralTable = new XElement(ns + "BehavioralTable");
                    // A fresh Guid is made for each baseline, so no two added tables share an Id.
                    behavioralTable.SetAttributeValue("Id", Guid.NewGuid());

                    var behavioralProperty = new XElement(ns + "BehavioralTable" + ".Behaviors");
                    // Behaviors starts as an empty core-namespace XList, and absCount is set to 0
                    // to match it.
                    var behavioralValue = new XElement(coreNs + "XList");
                    behavioralValue.SetAttributeValue("absCount", 0);
                    behavioralProperty.Add(behavioralValue);
                    behavioralTable.Add(behavioralProperty);

                    daily.Add(behavioralTable);

                    baseline.Add(daily);
                };
            }
        }
    }
}
