using System;
using System.ComponentModel.Composition;
using System.Linq;
using System.Xml.Linq;
using ZenteLor.UserReport;
using ZenteLor.Packaging;

namespace ZenteLor.Packaging.Compatibility
{
    [Export(typeof(IPackageProjectMilestone))]
    [ExportMetadata("Version", "8.2.1.100")]
    public class Milestone_8_2_1_100 : IPackageProjectMilestone
    {
        /// <summary>
        /// Rewrites the heating and cooling systems found in the facility's Energy element
        /// document, editing the XML in place; the local functions below capture the namespaces
        /// declared here.
        /// </summary>
        public void ApplyChange(ProjectPackagePart projectPart, UserReport.Report userReport)
        {
            // for conversions V800 -> 821
            FacilityModelPackagePart facility;
            // A project without a facility model part is left untouched.
            if (!FacilityModelPackagePart.TryOpen(projectPart, out facility))
            {
                return;
            }

            // These namespaces serve both for finding existing elements and for naming the new
            // ones, so they must match the stored document or Descendants finds nothing.
            var energyNs = XNamespace.Get("http://schemas.zentelor.net/dotret/v5/energyModel");
            var coreNs = XNamespace.Get("http://schemas.zentelor.net/dotret/v5/core");
            // PROJECT MODEL
            var energyElement = facility.Document.Elements.FirstOrDefault(x => x.Name == "Energy");
            if (energyElement != null)
            {
                var energyDocument = facility.GetElementDocument(energyElement);
                // ToList takes a snapshot before conversion, because ConvertHeatingSystem appends
                // new elements into the tree being searched.
                var heatingSystems = energyDocument?.Descendants(energyNs + "HeatingSystem").ToList();
                var coolingSystems = energyDocument?.Descendants(energyNs + "CoolingSystem").ToList();
                heatingSystems.Execute(ConvertHeatingSystem);
                coolingSystems.Execute(ConvertCoolingSystem);
            }

            void ConvertHeatingSystem(XElement climateControlSystem)
            {
                // Convert.ToInt32 on a null string gives 0, so a missing Type attribute becomes 0;
                // a non-numeric value throws FormatException. Example: Type="3" sets Type="3" on
                // every nested case.
                var selectedType = Convert.ToInt32(climateControlSystem.Attribute("Type")?.Value);
                var cases = climateControlSystem.Descendants(energyNs + "ClimateControlSystemCase").ToList();
                cases.Execute(x => x.SetAttributeValue("Type", selectedType));
                climateControlSystem.SetAttributeValue("SelectedMethod", 1); // Direct
                // With no cases, baseCase is null and the Fuel, Type and CategoryID attributes
                // below are not added, since SetAttributeValue with null writes nothing.
                AddAdvancedMethod(climateControlSystem, cases.FirstOrDefault());
            }
            // Cooling systems only get their Type copied onto their cases; no method or advanced
            // section is added.
            void ConvertCoolingSystem(XElement climateControlSystem)
            {
                var selectedType = Convert.ToInt32(climateControlSystem.Attribute("Type")?.Value);
                var cases = climateControlSystem.Descendants(energyNs + "CoolingSystemCase").ToList();
                cases.Execute(x => x.SetAttributeValue("Type", selectedType));
            }

            // Builds HeatingSystem.Method2 > AdvancedClimateControlSystem > BaseCaseItems and
            // ProposedCaseItems, each holding an XList with one XEntry wrapping a
            // HeatingSystemCase.
            void AddAdvancedMethod(XElement climateControlSystem, XElement baseCase)
            {
                var method2 = new XElement(energyNs + "HeatingSystem.Method2");
                var advancedSystem = new XElement(energyNs + "AdvancedClimateControlSystem");
                var baseCaseItems = new XElement(energyNs + "AdvancedClimateControlSystem.BaseCaseItems");
                var proposedCaseItems = new XElement(energyNs + "AdvancedClimateControlSystem.ProposedCaseItems");

                var xlist = new XElement(coreNs + "XList");
                xlist.Add(new XAttribute("seed", ""));
                // absCount is 1 while the list receives exactly one XEntry.
                xlist.Add(new XAttribute("absCount", 1));

                var xentry = new XElement(coreNs + "XEntry");
                xentry.SetAttributeValue("key", "");

                var heatingSystemCase = new XElement(energyNs + "HeatingSystemCase");
                var selectedFuel = baseCase?.Attribute("Fuel")?.Value;
                heatingSystemCase.SetAttributeValue("Fuel", selectedFuel);

                // The base case's Type was already overwritten with the system's Type, so the new
                // case carries that same value.
                heatingSystemCase.SetAttributeValue("Type", baseCase?.Attribute("Type")?.Value);
                heatingSystemCase.SetAttributeValue("CapacityUnit", "Power.Kilowatt");
                heatingSystemCase.SetAttributeValue("CategoryID", baseCase?.Attribute("CategoryId")?.Value);

                xentry.Add(heatingSystemCase);
                xlist.Add(xentry);

                method2.Add(advancedSystem);
                advancedSystem.Add(baseCaseItems);
                advancedSystem.Add(proposedCaseItems);
                baseCaseItems.Add(xlist);
                // xlist already has a parent here, so LINQ to XML adds a copy, giving each items
                // element its own list.
                proposedCaseItems.Add(xlist);

                climateControlSystem.Add(method2);
            }
        }
    }
}
