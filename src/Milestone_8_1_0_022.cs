/*
 * Gives each DurationColumnBehavior in the facility model's performance hub document a
 * DurationUnit of 3. SetAttributeValue replaces any value that is already there. Nothing happens
 * when the part, the hub element or its document is absent.
 */
using System.ComponentModel.Composition;
using System.Linq;
using System.Xml.Linq;

using ZenteLor.UserReport;

namespace ZenteLor.Packaging.Compatibility
{
	[Export(typeof(IPackageProjectMilestone))]
	[ExportMetadata("Version", "8.1.0.22")]
	public class Milestone_8_1_0_022 : IPackageProjectMilestone
	{
		public void ApplyChange(ProjectPackagePart projectPart, UserReport.Report userReport)
		{
			if (!FacilityModelPackagePart.TryOpen(projectPart, out var part))
			{
				return;
			}

			// Update behavioral baselines progress bars
			if (part.Document.Elements.FirstOrDefault(x => x.Name == "PerformanceHub") is { } hubElement)
			{
				var ns = (XNamespace)"http://schemas.zentelor.net/dotret/v5/performance";

				var hubDoc = part.GetElementDocument(hubElement);
				// Returning here also leaves the local function below uncalled; no other work
				// follows.
				if (hubDoc is null) return;
				hubDoc.Descendants(ns + "DurationColumnBehavior")
					.Execute(AddDefaultDurationUnit);
			}

			void AddDefaultDurationUnit(XElement ele) => ele.SetAttributeValue("DurationUnit", 3); // Days is the most common value for operations
		}
	}
}
