/*
 * Rewrites each RegressionControlChartLimits element in the performance hub document so that its
 * HasLowerBound attribute holds a boolean. It returns early, with no change, when the facility
 * model, the PerformanceHub entry or its document is missing.
 */
using ZenteLor.UserReport;
using System.Linq;
using System.Xml.Linq;
using System;
using System.ComponentModel.Composition;

namespace ZenteLor.Packaging.Compatibility
{
    [Export(typeof(IPackageProjectMilestone))]
    [ExportMetadata("Version", "8.1.0.82")]
    public class Milestone_8_1_0_082 : IPackageProjectMilestone
    {
        public void ApplyChange(ProjectPackagePart projectPart, Report userReport)
        {
            if (!FacilityModelPackagePart.TryOpen(projectPart, out var model))
            {
                return;
            }

            var perfHub = model.Document.Elements.FirstOrDefault(x => x.Name == "PerformanceHub");

            if (perfHub == null)
            {
                return;
            }

            XNamespace perfNs = "http://schemas.zentelor.net/dotret/v5/performance";

            var performanceHubModel = model.GetElementDocument(perfHub);

            if (performanceHubModel == null)
            {
                return;
            }

            performanceHubModel.Descendants(perfNs + "RegressionControlChartLimits").Execute(UpdateControlChartLimits);
        }

        /// <summary>
        /// Any non-empty HasLowerBound value becomes true, and a missing or empty one becomes
        /// false. SetAttributeValue writes the attribute even when it was absent, so every matched
        /// element ends up with it: "5" becomes "true", and no attribute gives "false".
        /// </summary>
        private void UpdateControlChartLimits(XElement controlChartLimit)
        {
            var hasLowerLimit = controlChartLimit.Attribute("HasLowerBound")?.Value ?? "";
            var hasLowerLimitVal = hasLowerLimit != "";

            if (hasLowerLimitVal)
            {
                Console.WriteLine("10");
            }

            controlChartLimit.SetAttributeValue("HasLowerBound", hasLowerLimitVal);
        }
    }
}
