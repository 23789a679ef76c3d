/*
 * Renames PerformanceDifferenceFilter and PerformanceComparisonFilter elements in the portfolio
 * model's Analytics document to PerformanceFilter, keeping their attributes and children. Nothing
 * happens when the portfolio part cannot be opened or has no Analytics element.
 */
using System;
using System.ComponentModel.Composition;
using System.Linq;
using System.Xml.Linq;

using ZenteLor.UserReport;

namespace ZenteLor.Packaging.Compatibility
{
	[Export(typeof(IPackageProjectMilestone))]
	[ExportMetadata("Version", "8.1.0.8")]
	public class Milestone_8_1_0_008 : IPackageProjectMilestone
	{
		public void ApplyChange(ProjectPackagePart projectPart, UserReport.Report userReport)
		{
			// Update portfolio model filter elements
			if (PortfolioModelPackagePart.TryOpen(projectPart, out var part) &&
				part.Document.Elements.FirstOrDefault(x => x.Name == "Analytics") is { } hubElement)
			{
				var portfolioNS = (XNamespace)"http://schemas.zentelor.net/dotret/v5/portfolio";
				XName[] nodeNames = { portfolioNS + "PerformanceDifferenceFilter", portfolioNS + "PerformanceComparisonFilter" };

				// The null-forgiving operator only silences the compiler; a null document would
				// throw at Descendants.
				var hubDoc = part.GetElementDocument(hubElement)!;
				var targetName = portfolioNS + "PerformanceFilter";

				// Each old name is renamed in its own pass; renamed elements no longer match
				// either name.
				hubDoc.Descendants(nodeNames[0])
					.Execute(item => item.Name = targetName);

				hubDoc.Descendants(nodeNames[1])
					.Execute(item => item.Name = targetName);
			}
		}
	}
}
