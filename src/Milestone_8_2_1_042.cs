/*
 * Fills in derived attributes in two kinds of part. In a facility model's PerformanceHub, source
 * columns of Type "37269" get a Unit code chosen from their TextualUnit. In that document, and
 * also in a portfolio model's Dashboard, custom ideogram parts get numeric Color and Variation
 * values taken from their IsGreen and IsArrowUp flags. Both parts are checked independently, so a
 * project containing both is updated in each.
 */
using System.ComponentModel.Composition;
using System.Linq;
using System.Xml.Linq;
using ZenteLor.UserReport;


namespace ZenteLor.Packaging.Compatibility
{
	[Export(typeof(IPackageProjectMilestone))]
	[ExportMetadata("Version", "8.2.1.42")]
	public class Milestone_8_2_1_042 : IPackageProjectMilestone
	{
		public void ApplyChange(ProjectPackagePart projectPart, Report userReport)
		{
			if (FacilityModelPackagePart.TryOpen(projectPart, out FacilityModelPackagePart model))
			{
				//Performs changes to PerformanceHub
				var perfHub = model.Document.Elements.FirstOrDefault(x => x.Name == "PerformanceHub");
				if (perfHub != null)
				{
					var document = model.GetElementDocument(perfHub);
					document.Descendants(PerfNs + "SourceColumn").Execute(FixSolarRadiationUnit);
					ApplyIdeogramOptions(document);
				}
			}

			if (PortfolioModelPackagePart.TryOpen(projectPart, out PortfolioModelPackagePart portfolioModel))
			{
				//Performs changes to Dashboard
				var dashboard = portfolioModel.Document.Elements.FirstOrDefault(x => x.Name == "Dashboard");
				if (dashboard != null)
				{
					var document = portfolioModel.GetElementDocument(dashboard);
					ApplyIdeogramOptions(document);
				}
			}
		}

		private void FixSolarRadiationUnit(XElement sourceCol)
		{
			// A Unit that is already present is never overwritten, and any other TextualUnit value
			// leaves the column without a Unit.
			if (sourceCol.Attribute("Type")?.Value == "37269" &&
				sourceCol.Attribute("TextualUnit")?.Value == "{{xKiloWattHourPerSquareMetrePerDaySymbol}}" &&
				sourceCol.Attribute("Unit") == null)
			{
				sourceCol.SetAttributeValue("Unit", "KWhm2d");
			}

			if (sourceCol.Attribute("Type")?.Value == "37269" &&
				sourceCol.Attribute("TextualUnit")?.Value == "{{xKiloWattHourPerSquareFeetPerDaySymbol}}" &&
				sourceCol.Attribute("Unit") == null)
			{
				sourceCol.SetAttributeValue("Unit", "KWhft2d");
			}
		}

		private static void ApplyIdeogramOptions(XDocument document)
		{
			void ChangeToEnum(XElement element)
			{
				// Only the exact string "true" counts as set, so "True" or any other value gives
				// "0".
				var isGreen = element.Attribute("IsGreen").Value == "true";
				var isArrowUp = element.Attribute("IsArrowUp").Value == "true";
				// IsGreen and IsArrowUp stay on the element next to the new Color and Variation
				// values.
				element.SetAttributeValue("Color", isGreen ? "1" : "0");
				element.SetAttributeValue("Variation", isArrowUp ? "1" : "0");
			}

			XName name = CommonNs + "DashboardCustomIdeogramPart";
				document.Descendants(name).Execute(ChangeToEnum);
		}

		private static XNamespace PerfNs = "http://schemas.zentelor.net/dotret/v5/performance";
		private static XNamespace CommonNs = "http://schemas.zentelor.net/dotret/v5/common";
	}
}
