/*
 * Upgrades a project package in two independent steps. First it drops temporary data packages from
 * the content table index. Then it rewrites Unit and TextualUnit on performance SourceColumn
 * elements whose Fuel attribute parses to a GUID listed in Fuels. The class is exported through
 * MEF as an IPackageProjectMilestone tagged with version 8.0.1.29. Each step only runs when its
 * package part opens.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Xml.Linq;

using ZenteLor.Packaging.V8;
using ZenteLor.UserReport;

namespace ZenteLor.Packaging.Compatibility
{
	[Export(typeof(IPackageProjectMilestone))]
	[ExportMetadata("Version", "8.0.1.29")]
	public class Milestone_8_0_1_029 : IPackageProjectMilestone
	{
		/// <summary>
		/// Maps a fuel GUID to the unit key and the textual unit token written onto matching
		/// columns; columns with GUIDs not in this table keep their units.
		/// </summary>
		private static readonly Dictionary<Guid, (string unit, string textUnit)> Fuels = new Dictionary<Guid, (string unit, string textUnit)>
		{
			{ Guid.Parse("02688234-9c02-47e1-a3af-3040780c2952"), ("Volume.Liter", "{{xLiterSymbol}}") },

			{ Guid.Parse("ca679445-e604-45bb-96ce-a7fa58646e80"), ("Volume.CubicMeters", "{{xCubicMetreSymbol}}") },
			
			{ Guid.Parse("ddb01c91-dc90-4bc7-8abc-0c6c9a22433d"), ("Volume.Liter", "{{xLiterSymbol}}") },

			{ Guid.Parse("5f304919-eefd-494a-bdb6-bca1e146450c"), ("Volume.Liter", "{{xLiterSymbol}}") },
			
			{ Guid.Parse("21e9ef08-891a-4926-989c-006e8c97029a"), ("Mass.Kilogram", "{{xKilogramSymbol}}") },
			
			{ Guid.Parse("8bd40cbf-a122-4293-ab01-604ce0b2c898"), ("Volume.Liter", "{{xLiterSymbol}}") },
		};

		public void ApplyChange(ProjectPackagePart projectPart, UserReport.Report userReport)
		{
			// Remove temporary data tables (RET-386)
			if (ContentTableIndexPackagePart.TryOpen(projectPart, out var contents))
			{
				// Rebuilds the list keeping only non-temporary packages, in their original order.
				contents.Document.DataPackages = contents.Document.DataPackages.Where(p => !p.IsTemporary).ToList();
			}

			// Fix incorrect biogas production units (RET-437)
			if (FacilityModelPackagePart.TryOpen(projectPart, out var part))
			{
				var hubElement = part.Document.Elements.FirstOrDefault(x => x.Name == "PerformanceHub");
				// Returning here only skips the unit repair, because the content step has already
				// run.
				if (hubElement is null) return;

				var ns = (XNamespace)"http://schemas.zentelor.net/dotret/v5/performance";

				var hubDoc = part.GetElementDocument(hubElement);
				if (hubDoc is null) return;

				hubDoc.Descendants(ns + "SourceColumn").Execute(FixBiogasWrongUnit);
			}

			void FixBiogasWrongUnit(XElement colElement)
			{
				// A missing Fuel attribute, an unparsable string or an unknown GUID each leave the
				// column as it is; SetAttributeValue adds the attribute or overwrites an existing
				// one.
				if (colElement.Attribute("Fuel")?.Value is { } fuelStr &&
					Guid.TryParse(fuelStr, out var fuelId) &&
					Fuels.TryGetValue(fuelId, out var data))
				{
					colElement.SetAttributeValue("Unit", data.unit);
					colElement.SetAttributeValue("TextualUnit", data.textUnit);
				}
			}
		}
	}
}
