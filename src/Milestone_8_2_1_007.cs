/*
 * Sets the IsNotWeighted flag on regression baselines in the performance hub document: false on
 * each RegressionDailyBaseline and true on each RegressionBaseline. It returns early when the
 * facility model, the hub entry or its document is missing.
 */
using ZenteLor.UserReport;
using System;
using System.ComponentModel.Composition;
using System.Linq;
using System.Xml.Linq;

namespace ZenteLor.Packaging.Compatibility
{
    [Export(typeof(IPackageProjectMilestone))]
    [ExportMetadata("Version", "8.2.1.7")]
    public class Milestone_8_2_1_007: IPackageProjectMilestone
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

            performanceHubModel.Descendants(perfNs + "RegressionDailyBaseline").Execute(UpdateDailyRegression);
            // Element names match exactly, so daily baselines are not caught by this query and the
            // two passes cannot overwrite each other.
            performanceHubModel?.Descendants(perfNs + "RegressionBaseline").Execute(UpdateBaseRegression);

            void UpdateDailyRegression(XElement baseline)
            {
                UpdateSeasonFullBaseline(baseline, false);
            }

            void UpdateBaseRegression(XElement baseline)
            {
                UpdateSeasonFullBaseline(baseline, true);
            }

            void UpdateSeasonFullBaseline(XElement baseline, bool value)
            {
                // SetAttributeValue writes the bool as "true" or "false", replacing any existing
                // value or adding the attribute.
                baseline.SetAttributeValue("IsNotWeighted", value);
            }
        }
    }
}
