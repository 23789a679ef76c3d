/*
 * Reshapes data in two model parts. In the Energy part, each user-defined fuel model's flat BC*
 * and PC* attributes and its two user-defined fuel children are regrouped into separate base-case
 * and proposed-case child nodes. In the PerformanceHub part, merge column behaviors gain an
 * OriginColumn copied from SourceDataColumn, and group-by tables drop UserDefinedBeginDate unless
 * their GroupByType is "4". The two parts are handled independently, and either one may be absent.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Xml.Linq;
using ZenteLor.UserReport;


namespace ZenteLor.Packaging.Compatibility
{
	[Export(typeof(IPackageProjectMilestone))]
	[ExportMetadata("Version", "8.2.1.37")]
	public class Milestone_8_2_1_037 : IPackageProjectMilestone
	{
		public void ApplyChange(ProjectPackagePart projectPart, Report userReport)
		{
			if (FacilityModelPackagePart.TryOpen(projectPart, out FacilityModelPackagePart model))
			{
				var energy = model.Document.Elements.FirstOrDefault(x => x.Name == "Energy");

				if (energy != null)
				{
					RefactorUDModel(model, energy, userReport);
				}

				//Performs changes to PerformanceHub
				var perfHub = model.Document.Elements.FirstOrDefault(x => x.Name == "PerformanceHub");
				if (perfHub != null)
				{
					var document = model.GetElementDocument(perfHub);
					document.Descendants(PerfNs + "MergeColumnBehavior").Execute(ApplyMergeColumnBehaviorChange);
					document.Descendants(PerfNs + "GroupByTable").Execute(ApplyGroupByChange);
				}
			}
		}

		/// <summary>
		/// Both PerformanceHub handlers use this namespace, while the energy refactor declares its
		/// own energyModel namespace.
		/// </summary>
		private static XNamespace PerfNs = "http://schemas.zentelor.net/dotret/v5/performance";
		private void ApplyMergeColumnBehaviorChange(XElement merge)
		{
			// This changed to support product type over the serialization of the column values
			merge.SetAttributeValue("OriginColumn", merge.Attribute("SourceDataColumn").Value);
		}

		private void ApplyGroupByChange(XElement groupByEle)
		{
			// A missing GroupByType also counts as not "4", so the date is removed in that case
			// too.
			if (groupByEle.Attribute("GroupByType")?.Value != "4")
			{
				// We won't take userDefinedBeginDate into account if Groupby is not user defined
				groupByEle.Attribute("UserDefinedBeginDate")?.Remove();
			}
		}

		private void RefactorUDModel(FacilityModelPackagePart model, ProjectModelPackagePart.Element energy, Report userReport)
		{
			XNamespace ns = "http://schemas.zentelor.net/dotret/v5/energyModel";

			model.GetElementDocument(energy).Descendants(ns + "UDEnergyModelFuelModel").Execute(udEnergyFuelModel =>
			{
				//Extract base case node
				var baseCaseNode = new XElement(ns + "UDEnergyModelFuelCaseModel");
				// SetAttributeValue with a null value writes nothing, so a source attribute
				// missing from the fuel model is simply absent on the new node. The original BC*
				// attributes stay on the fuel model.
				baseCaseNode.SetAttributeValue("FuelConsumption", udEnergyFuelModel.Attribute("BCFuelConsumption")?.Value);
				baseCaseNode.SetAttributeValue("FuelCostsPerUnit", udEnergyFuelModel.Attribute("BCFuelCostsPerUnit")?.Value);
				baseCaseNode.SetAttributeValue("FuelCostsTotal", udEnergyFuelModel.Attribute("BCFuelCostsTotal")?.Value);
				baseCaseNode.SetAttributeValue("HasDetailedCosts", udEnergyFuelModel.Attribute("HasBCDetailedCosts")?.Value);
				baseCaseNode.SetAttributeValue("ElectricityUnit", udEnergyFuelModel.Attribute("ElectricityBCUnit")?.Value);
				baseCaseNode.SetAttributeValue("DescriptionType", udEnergyFuelModel.Attribute("BCType")?.Value);
				baseCaseNode.SetAttributeValue("SelectedFuel", udEnergyFuelModel.Attribute("BCSelectedFuel")?.Value);
				var bcFuelNode = udEnergyFuelModel.Element(ns + "UDEnergyModelFuelModel.BCUserDefinedFuel");
				bcFuelNode.Name = ns + "UDEnergyModelFuelCaseModel.UserDefinedFuel";
				// The element is detached first so that it moves into the new node. Adding an
				// element that still has a parent would copy it and leave the renamed original
				// under the fuel model.
				bcFuelNode.Remove();
				baseCaseNode.Add(bcFuelNode);

				//Proposed case node
				var proposedCaseNode = new XElement(ns + "UDEnergyModelFuelCaseModel");
				proposedCaseNode.SetAttributeValue("FuelConsumption", udEnergyFuelModel.Attribute("PCFuelConsumption")?.Value);
				proposedCaseNode.SetAttributeValue("FuelCostsPerUnit", udEnergyFuelModel.Attribute("PCFuelCostsPerUnit")?.Value);
				proposedCaseNode.SetAttributeValue("FuelCostsTotal", udEnergyFuelModel.Attribute("PCFuelCostsTotal")?.Value);
				proposedCaseNode.SetAttributeValue("HasDetailedCosts", udEnergyFuelModel.Attribute("HasPCDetailedCosts")?.Value);
				proposedCaseNode.SetAttributeValue("ElectricityUnit", udEnergyFuelModel.Attribute("ElectricityPCUnit")?.Value);
				proposedCaseNode.SetAttributeValue("DescriptionType", udEnergyFuelModel.Attribute("PCType")?.Value);
				// Only the proposed case carries InitialCosts and OMSavingsCosts.
				proposedCaseNode.SetAttributeValue("InitialCosts", udEnergyFuelModel.Attribute("PCInitialCosts")?.Value);
				proposedCaseNode.SetAttributeValue("OMSavingsCosts", udEnergyFuelModel.Attribute("PCOMSavingsCosts")?.Value);
				proposedCaseNode.SetAttributeValue("SelectedFuel", udEnergyFuelModel.Attribute("PCSelectedFuel")?.Value);
				var pcFuelNode = udEnergyFuelModel.Element(ns + "UDEnergyModelFuelModel.PCUserDefinedFuel");
				pcFuelNode.Name = ns + "UDEnergyModelFuelCaseModel.UserDefinedFuel";
				pcFuelNode.Remove();
				proposedCaseNode.Add(pcFuelNode);

				//Add
				udEnergyFuelModel.Add(new XElement(ns + "UDEnergyModelFuelModel.BaseCase", baseCaseNode));
				udEnergyFuelModel.Add(new XElement(ns + "UDEnergyModelFuelModel.ProposedCase", proposedCaseNode));
			});
		}
	}
}
