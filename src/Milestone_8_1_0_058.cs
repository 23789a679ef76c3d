/*
 * Adds a CusumUpdateSpanSettings property to every NonRoutineAdjustment element in the performance
 * document reached through a facility model's PerformanceHub. It opens the facility part, finds
 * the hub and loads its document, as the other performance migrations do. Each adjustment is then
 * passed to a local builder that appends a NonRoutineAdjustment.CusumUpdateSpanSettings element
 * holding one PeriodSpanSettings. Nothing changes if the facility part, the hub or its document is
 * missing.
 */
using System;
using System.ComponentModel.Composition;
using System.Linq;
using System.Xml.Linq;

namespace ZenteLor.Packaging.Compatibility
{
    [Export(typeof(IPackageProjectMilestone))]
    [ExportMetadata("Version", "8.1.0.58")]
    public class Milestone_8_1_0_058 : IPackageProjectMilestone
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

                document.Descendants(ns + "NonRoutineAdjustment").Execute(AddCusumUpdateSpanSettings);

                void AddCusumUpdateSpanSettings(XElement nonRoutineAdjustment)
                {
                    const string cusumUpdateSpanSettingsProperty = "CusumUpdateSpanSettings";

                    var cusumUpdateSpanSettings = new XElement(ns + "NonRoutineAdjustment." + cusumUpdateSpanSettingsProperty);

                    // PeriodSpanSettings
                    var periodSpanSettings = new XElement(ns + "PeriodSpanSettings");
                    // Both Has flags are false, so the span has no begin or end limit. The dates
                    // are set to DateTime.MinValue and DateTime.MaxValue, the widest range the
                    // type can hold.
                    periodSpanSettings.SetAttributeValue("HasBeginDate", false);
                    periodSpanSettings.SetAttributeValue("HasEndDate", false);
                    periodSpanSettings.SetAttributeValue("BeginDate", DateTime.MinValue);
                    periodSpanSettings.SetAttributeValue("EndDate", DateTime.MaxValue);
                    cusumUpdateSpanSettings.Add(periodSpanSettings);

                    // The new settings element is appended after any existing children of the
                    // adjustment.
                    nonRoutineAdjustment.Add(cusumUpdateSpanSettings);
                };
            }
        }
    }
}
