/*
 * Migrates the PerformanceHub part of a facility model in three steps that all edit the same
 * element document. First, waste source columns get Category and Category2 values derived from
 * their numeric WasteType. Then table categories are copied onto certain source columns. Last,
 * regression baselines whose EquationId is not among the available data-fit models are reset and a
 * warning is reported. Nothing changes if the part is not a facility model or has no
 * PerformanceHub element.
 */
using System;
using System.ComponentModel.Composition;
using System.Linq;
using System.Xml.Linq;

using ZenteLor.Mathematics.Regression.Datafit;
using ZenteLor.UserReport;

namespace ZenteLor.Packaging.Compatibility
{
	// Set new attribute on Waste
	[Export(typeof(IPackageProjectMilestone))]
	[ExportMetadata("Version", "8.2.1.19")]
	public class Milestone_8_2_1_019 : IPackageProjectMilestone
	{
		public void ApplyChange(ProjectPackagePart projectPart, Report userReport)
		{
			if (FacilityModelPackagePart.TryOpen(projectPart, out FacilityModelPackagePart model))
			{
				var perfEle = model.Document.Elements.FirstOrDefault(x => x.Name == "PerformanceHub");

				if (perfEle != null)
				{
					ApplyWasteChange(model, perfEle);

					//We can pass perfEle because categories are only used in performance hub for now
					PropagateWaterTypes(model, perfEle);

					FixRegressionFunction(model, perfEle, userReport);
				}
			}
		}

		private void FixRegressionFunction(FacilityModelPackagePart model, ProjectModelPackagePart.Element perfEle, Report userReport)
		{
			XNamespace ns = "http://schemas.zentelor.net/dotret/v5/performance";
			var perfHubDoc = model.GetElementDocument(perfEle);

			perfHubDoc.Descendants(ns + "RegressionRoot").Execute(root =>
			{
				// Checks EquationId against the models offered for this baseline's own variable
				// count. For example, if EquationId is 7 and no model for two selected variables
				// has id 7, it becomes the first model's id, or 1 if that id is null. A missing or
				// non-numeric EquationId is left as it is.
				void FixYIntercept(XElement regBaselineElement, string rootName)
				{
					//The available equations depend on the number of selected variables.
					var variableCount = regBaselineElement.Descendants(ns + "RegressionSelectedVariable").Count();

					//Is the equation supported by the new function (interface) ?
					if (int.TryParse(regBaselineElement.Attribute("EquationId")?.Value, out var equationId)
						&& DataFitInternalModels.All(variableCount).All(s => s.DataFitModelId != equationId))
					{
						// Change the equation id to the first available one.
						regBaselineElement.SetAttributeValue("EquationId", DataFitInternalModels.All(variableCount).First().DataFitModelId ?? 1);

						// With a null report the equation is still changed and only the warning is
						// dropped. A root with no Name produces a message that begins with " : ".
						userReport?.AddWarning(rootName + " : {{EquationNotSupported}}\n{{IfThisEquationIsImportantForYouContactUs}}", "{{Analytics}} - {{Regression}}");
					}
				}

				//Update the regression baseline.
				var regressionBaseline = root.Attribute("Name")?.Value;
				// The regular and the daily baselines under the root get the same check, and both
				// are labelled with the root's Name.
				root.Descendants(ns + "RegressionBaseline").Execute(ele => FixYIntercept(ele, regressionBaseline));
				root.Descendants(ns + "RegressionDailyBaseline").Execute(ele => FixYIntercept(ele, regressionBaseline));
			});
		}

		private static void PropagateWaterTypes(FacilityModelPackagePart model, ProjectModelPackagePart.Element perfEle)
		{
			//Add the column type to columns

			XNamespace ns = "http://schemas.zentelor.net/dotret/v5/performance";
			var perfHubDoc = model.GetElementDocument(perfEle);

			perfHubDoc.Descendants(ns + "SourceTable").Execute(table =>
			{
				// Only tables whose TableType is exactly "20480" and whose Category is not blank
				// take part.
				if (table.Attribute("TableType")?.Value == "20480")
				{
					var cat = table.Attribute("Category")?.Value;

					if (!string.IsNullOrWhiteSpace(cat))
					{
						table.Descendants(ns + "SourceColumn").Execute(c => {
							if (c.Attribute("Type")?.Value == "4399")
							{
								// Any Category the column already had is overwritten with the
								// table's value.
								c.SetAttributeValue("Category", cat);
							}
						});
					}
				}
			});
		}

		private static void ApplyWasteChange(FacilityModelPackagePart model, ProjectModelPackagePart.Element perfEle)
		{
			XNamespace ns = "http://schemas.zentelor.net/dotret/v5/performance";
			var perfHubDoc = model.GetElementDocument(perfEle);

			perfHubDoc.Descendants(ns + "WasteTable").Execute(table =>
			{
				table.Descendants(ns + "SourceColumn").Execute(c =>
				{
					if (c.Attribute("Type")?.Value == "4398")
					{
						var wasteType = c.Attribute("WasteType")?.Value;

						if (!string.IsNullOrWhiteSpace(wasteType))
						{
							// Convert.ToInt32 throws a FormatException on non-numeric text such as
							// "abc".
							var type = Convert.ToInt32(wasteType);
							// Maps the type to a (Category, Category2) pair, where null means that
							// attribute is not written. For example, 7 gives ("{{Plastic}}",
							// "{{Recycling}}"), 1 sets only Category2, and unlisted values such as
							// 0 or 16 set nothing.
							var (cat1name, cat2name) =
								 type switch
								 {
									 1 => (null, "{{Landfill}}"),
									 2 => ("{{Compostable}}", "{{40356}}"),
									 3 => ("{{Fuel}}", null),
									 4 => ("{{Sewage}}", "{{MunicipalSewage}}"),
									 5 => ("{{Refrigerant}}", null),
									 6 => ("{{Other}}", "{{Other}}"),
									 7 => ("{{Plastic}}", "{{Recycling}}"),
									 8 => ("{{Newsprint}}", "{{Recycling}}"),
									 9 => ("{{FinePaper}}", "{{Recycling}}"),
									 10 => ("{{Cardboard}}", "{{Recycling}}"),
									 11 => ("{{OtherPaper}}", "{{Recycling}}"),
									 12 => ("{{Aluminum}}", "{{Recycling}}"),
									 13 => ("{{Steel}}", "{{Recycling}}"),
									 14 => ("{{CopperWire}}", "{{Recycling}}"),
									 15 => ("{{Glass}}", "{{Recycling}}"),
									 _ => ((string)null, (string)null)
								 };

							if (!string.IsNullOrWhiteSpace(cat1name))
							{
								c.SetAttributeValue("Category", cat1name);

								// The table takes the category of the first waste column that
								// supplies one. Later columns no longer see a blank table value,
								// so they do not overwrite it.
								if (string.IsNullOrWhiteSpace(table.Attribute("Category")?.Value))
								{
									table.SetAttributeValue("Category", cat1name);
								}
							}

							if (!string.IsNullOrWhiteSpace(cat2name))
							{
								c.SetAttributeValue("Category2", cat2name);

								if (string.IsNullOrWhiteSpace(table.Attribute("Category2")?.Value))
								{
									table.SetAttributeValue("Category2", cat2name);
								}
							}
						}
					}
				});
			});
		}
	}
}
