/*
 * Realigns forecast independent columns with regression variables in a facility model's
 * PerformanceHub. In the first pass, regression roots that own a RegressionReferenceYear have
 * their ColumnForecast entries checked against their own selected variables. In the second pass,
 * each Forecast element is checked against the regression root whose core id equals its Regression
 * attribute. Both passes share the local UpdateColumnForecast, and the regression roots are
 * collected once into a list that the second pass searches.
 */
using System.ComponentModel.Composition;
using System.Linq;
using System.Xml.Linq;

namespace ZenteLor.Packaging.Compatibility
{
	[Export(typeof(IPackageProjectMilestone))]
	[ExportMetadata("Version", "8.2.1.58")]
	public class Milestone_8_2_1_058 : IPackageProjectMilestone
	{
		public void ApplyChange(ProjectPackagePart projectPart, UserReport.Report userReport)
		{
			if (FacilityModelPackagePart.TryOpen(projectPart, out FacilityModelPackagePart model))
			{
				XNamespace coreNs = "http://schemas.zentelor.net/dotret/v5/core";
				XNamespace perfNs = "http://schemas.zentelor.net/dotret/v5/performance";

				var perfHub = model.Document.Elements.FirstOrDefault(x => x.Name == "PerformanceHub");
				if (perfHub != null)
				{
					var performanceModelDoc = model.GetElementDocument(perfHub);

					// Check that all regressions are consistent
					var regRoots = performanceModelDoc?.Descendants(perfNs + "RegressionRoot")?.ToList();
					regRoots?.Execute(regressionRoot =>
					{
						// Check if the regression has forecast
						var refColForecast = regressionRoot.Descendants(perfNs + "RegressionReferenceYear").FirstOrDefault();
						// A regression without a reference year has no forecast columns of its own
						// to align.
						if (refColForecast == null)
						{
							return;
						}

						// Update the column forecast if necessary
						UpdateColumnForecast(refColForecast, regressionRoot);
					});

					void UpdateColumnForecast(XElement columnForecastOwner, XElement regressionRoot)
					{
						// Get regression column ids
						var regressionSelectedVariables = regressionRoot.Descendants(perfNs + "RegressionSelectedVariable").ToList();
						var regressionColumnIds = regressionSelectedVariables.Select(c => c.Attribute("Column")?.Value).ToList();

						// Get independant column ids
						var colForecasts = columnForecastOwner.Descendants(perfNs + "ColumnForecast").ToList();
						var independentColIds = colForecasts.Select(c => c.Attribute("IndependentColumn")?.Value).ToList();

						// If the regressions columns and independant columns are consistent we skip
						if (independentColIds.All(f => regressionColumnIds.Contains(f)))
						{
							return;
						}

						// Update the independant columns in right order.
						for (int i = 0; i < regressionSelectedVariables.Count && i < colForecasts.Count; i++)
						{
							if (regressionColumnIds[i] != independentColIds[i])
							{
								colForecasts[i].SetAttributeValue("IndependentColumn", regressionColumnIds[i]);
							}
						}
					}

					// Iterate forecast
					var forecasts = performanceModelDoc?.Descendants(perfNs + "Forecast");
					if (forecasts != null)
					{
						foreach (var forecast in forecasts)
						{
							var regId = forecast.Attribute("Regression")?.Value;

							// The id is read from the core namespace, not from an unqualified id
							// attribute.
							static bool isReg(XElement regression, XNamespace coreNs, string regId = null) => regression.Attribute(coreNs + "id")?.Value == regId;

							var matchingRegressionRoot = regRoots.FirstOrDefault(r => isReg(r, coreNs, regId));
							// A Forecast whose Regression matches no root is left unchanged.
							if (matchingRegressionRoot != null)
							{
								UpdateColumnForecast(forecast, matchingRegressionRoot);
							}
						}
					}
				}
			}
		}
	}
}
