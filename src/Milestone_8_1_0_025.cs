/*
 * Adds a season full-baseline result table to each RegressionDailyBaseline and RegressionBaseline
 * in the facility model's performance hub document. The table is a BehavioralTable with a newly
 * generated Id and an empty Behaviors XList. Nothing changes when the facility part, the hub
 * element or the hub document is missing.
 */
using System.ComponentModel.Composition;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using ZenteLor.UserReport;

namespace ZenteLor.Packaging.Compatibility
{
	[Export(typeof(IPackageProjectMilestone))]
	[ExportMetadata("Version", "8.1.0.25")]
	public class Milestone_8_1_0_025 : IPackageProjectMilestone
	{
		public void ApplyChange(ProjectPackagePart projectPart, UserReport.Report userReport)
		{
			// Update Baselines elements (RETWB-163)
			if (FacilityModelPackagePart.TryOpen(projectPart, out var part))
			{
				var hubElement = part.Document.Elements.FirstOrDefault(x => x.Name == "PerformanceHub");
				if (hubElement is null) return;

				var performanceNs = (XNamespace)"http://schemas.zentelor.net/dotret/v5/performance";
				var coreNs = (XNamespace)"http://schemas.zentelor.net/dotret/v5/core";

				var hubDoc = part.GetElementDocument(hubElement);
				hubDoc?.Descendants(performanceNs + "RegressionDailyBaseline")?.Execute(baseline => {
					// NewGuid runs once per baseline, so every table gets a distinct Id; the empty
					// XList carries absCount 0 to match its zero entries.
					baseline.Add(new XElement(performanceNs + "RegressionDailyBaseline.SeasonFullBaselineResultTable", 
						new XElement(performanceNs + "BehavioralTable", new XAttribute("Id", System.Guid.NewGuid()),
							new XElement(performanceNs + "BehavioralTable.Behaviors", new XElement(coreNs + "XList", new XAttribute("absCount", 0))))));
				});

				// Same table shape as for daily baselines, with the property element name prefixed
				// by RegressionBaseline.
				hubDoc?.Descendants(performanceNs + "RegressionBaseline")?.Execute(baseline => {
					baseline.Add(new XElement(performanceNs + "RegressionBaseline.SeasonFullBaselineResultTable", 
						new XElement(performanceNs + "BehavioralTable", new XAttribute("Id", System.Guid.NewGuid()),
							new XElement(performanceNs + "BehavioralTable.Behaviors", new XElement(coreNs + "XList", new XAttribute("absCount", 0))))));

				});
			}
		}
	}
}
