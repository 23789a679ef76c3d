/*
 * For each Financial element in the facility model's financial document, copies oiRateUnit into a
 * new oiRateEnergyUnit attribute and sets oiRatePowerUnit to a fixed kilowatt power-rate unit.
 * Nothing happens when the facility part, the Financial element or its document is absent.
 */
using System.ComponentModel.Composition;
using System.Linq;
using System.Xml.Linq;

using ZenteLor.UserReport;

namespace ZenteLor.Packaging.Compatibility
{
	[Export(typeof(IPackageProjectMilestone))]
	[ExportMetadata("Version", "8.1.0.20")]
	public class Milestone_8_1_0_020 : IPackageProjectMilestone
	{
		public void ApplyChange(ProjectPackagePart projectPart, UserReport.Report userReport)
		{
			if (!FacilityModelPackagePart.TryOpen(projectPart, out var part))
			{
				return;
			}

			var element = part.Document.Elements.FirstOrDefault(x => x.Name == "Financial");
			if (element is null) return;
			var doc  = part.GetElementDocument(element);
			var ns = (XNamespace)"http://schemas.zentelor.net/dotret/v5/financial";
			if (doc is null) return;

			doc.Descendants(ns + "Financial")
				.Execute(UpdateOtherIncomeRateUnit);

			void UpdateOtherIncomeRateUnit(XElement ele)
			{
				// oiRateUnit must be present: Attribute returns null for a missing one, and .Value
				// then throws. The original attribute is kept.
				ele.SetAttributeValue("oiRateEnergyUnit", ele.Attribute("oiRateUnit").Value);
				ele.SetAttributeValue("oiRatePowerUnit", "PowerRate./KiloWatt");
			}
		}
	}
}
