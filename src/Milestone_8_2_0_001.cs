/*
 * Adds an energy production cost threshold to the statistical sensitivity analysis and links data
 * summary graphs to their performance hub. ApplyChange first reads a threshold from the analysis's
 * threshold dictionary, falling back to the library default, and writes it with its unit as two
 * new attributes. The local ApplyDataSummaryAnalysisChanges then gives the PerformanceHub element
 * a core id if it lacks one and copies that id onto every DataSummaryAnalysisGraph.
 */
using ZenteLor.Portfolio;
using ZenteLor.Risk;
using ZenteLor.UserReport;
using System;
using System.ComponentModel.Composition;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace ZenteLor.Packaging.Compatibility
{
    [Export(typeof(IPackageProjectMilestone))]
    [ExportMetadata("Version", "8.2.0.1")]
    internal class Milestone_8_2_0_001 : IPackageProjectMilestone
    {
        public void ApplyChange(ProjectPackagePart projectPart, Report userReport)
        {
            if (!FacilityModelPackagePart.TryOpen(projectPart, out var model))
            {
                return;
            }

            XNamespace coreNs = "http://schemas.zentelor.net/dotret/v5/core";

            // statistical node is the parent node of Sensitivity Analysis
            var statisticalNode = model.Document.Elements.FirstOrDefault(x => x.Name == "Statistical");

            if (statisticalNode != null)
            {
                // First throws InvalidOperationException when the statistical document has no
                // sensitivityAnalysis element. Matching is by local name only, so the element's
                // namespace does not matter.
                var srcSensitivityAnalysisNode = model.GetElementDocument(statisticalNode).Descendants().First(x => x.Name.LocalName == "sensitivityAnalysis");

                var srcAnalysisThresholdNodes = srcSensitivityAnalysisNode.Descendants().FirstOrDefault(x => x.Name.LocalName == "sensitivityAnalysis.Thresholds");

                double defaultEnergyCostThreshold = SensitivityAnalysis.GetDefaultThreshold(StatisticalAnalysisIndicator.EnergyProductionCost);

                if (srcAnalysisThresholdNodes != null)
                {
                    var dic = srcAnalysisThresholdNodes.Descendants().First(x => x.Name.LocalName == "Dic");

                    // The dictionary key is the indicator's integer value written as a string. A
                    // missing entry or value leaves null, which TryParse rejects.
                    var energyProdCost = dic.Elements().FirstOrDefault(x => x.Name.LocalName == "DicEntry" && x.Attribute("key")?.Value == ((int)StatisticalAnalysisIndicator.EnergyProductionCost).ToString())?.Attribute("value")?.Value;

                    // Invariant culture means "12.5" parses as 12.5 whatever the machine locale,
                    // and unparsable text keeps the default threshold.
                    if (double.TryParse(energyProdCost, CultureInfo.InvariantCulture, out var result))
                    {
                        defaultEnergyCostThreshold = result;
                    }
                }

                var energyCost = defaultEnergyCostThreshold * ZenteLor.Physics.EnergyRate.PerMegaWattHour;

                // add the energy production cost threshold and its unit
                srcSensitivityAnalysisNode.Add(new XAttribute("EnergyProductionCostThreshold", energyCost.Get()));
                srcSensitivityAnalysisNode.Add(new XAttribute("EnergyProductionCostUnit", "EnergyRate./MegawattHour"));
            }

            void ApplyDataSummaryAnalysisChanges()
            {
                var perfHub = model.Document.Elements.FirstOrDefault(x => x.Name == "PerformanceHub");

                if (perfHub == null)
                {
                    return;
                }

                var performanceHub = model.GetElementDocument(perfHub);

                XNamespace perfNs = "http://schemas.zentelor.net/dotret/v5/performance";
                // This fallback id is used only when the hub element carries no core id.
                var curuid = 10432123;

                var performance = performanceHub.Descendants(perfNs + "PerformanceHub").FirstOrDefault();
                if (performance == null)
                {
                    return;
                }

                var attr = performance.Attribute(coreNs + "id");

                if (attr == null)
                {
                    performance.SetAttributeValue(coreNs + "id", curuid);
                }
                else
                {
                    // XmlConvert.ToInt32 throws FormatException if the existing id is not an
                    // integer.
                    curuid = XmlConvert.ToInt32(attr.Value);
                }

                foreach (var graph in performanceHub.Descendants(perfNs + "DataSummaryAnalysisGraph"))
                {
                    graph.SetAttributeValue("Performance", curuid);
                }
            }

            ApplyDataSummaryAnalysisChanges();
        }
    }
}
