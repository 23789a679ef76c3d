/*
 * Converts fleet vehicle models in a facility's energy document so they carry explicit freight
 * weight units. ApplyChange finds the first top-level Energy element and collects every FleetModel
 * in the energy-model namespace. It then visits the train, standard vehicle, marine, aircraft and
 * other item models beneath those fleet models. Trains whose custom consumption unit is code 4 get
 * a new unit code, an EfficiencyMethod attribute and a freight weight multiplied by the US ton.
 * All other visited models only gain a FreightWeightUnit attribute. The method stops early if the
 * facility part or the Energy element is missing.
 */
using System.ComponentModel.Composition;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace ZenteLor.Packaging.Compatibility
{
    [Export(typeof(IPackageProjectMilestone))]
    [ExportMetadata("Version", "8.1.0.37")]
    public class Milestone_8_1_0_037 : IPackageProjectMilestone
    {
        public void ApplyChange(
            ProjectPackagePart projectPart,
            UserReport.Report userReport)
        {
            if (!FacilityModelPackagePart.TryOpen(projectPart, out var facilityPart)) { return; }
                       
            var energy = facilityPart.Document.Elements.FirstOrDefault(x => x.Name == "Energy");
            if (energy is null) { return; }

            var document = facilityPart.GetElementDocument(energy);

            var ns = XNamespace.Get("http://schemas.zentelor.net/dotret/v5/energyModel")
                ; var elName = ns + "FleetModel"
                ; var fleetModels = document.Descendants(elName).ToList()
                ; var trainModels = fleetModels.Descendants(ns + "TrainItemModel")
                ; var standardVehicleModels = fleetModels.Descendants(ns + "StandardVehicleTransportationItemModel")
                ; var marineModels = fleetModels.Descendants(ns + "MarineItemModel")
                ; var aircraftModels = fleetModels.Descendants(ns + "AircraftItemModel")
                ; var otherModels = fleetModels.Descendants(ns + "OtherItemModel")
                ; foreach (var trainModel in trainModels)
                {
                    // For Train, we only convert those with CustomConsumptionUnits = LitersPerHundredKilometers
                    var consumptionUnit = trainModel.Attribute("CustomConsumptionUnit")
                        ; if (consumptionUnit?.Value == "4")
                    {
                        consumptionUnit.SetValue(1); // LitersPerPassengerKilometer
                        var efficiencyMethodAttribute = new XAttribute("EfficiencyMethod", "2"); // Direct
                        trainModel.Add(efficiencyMethodAttribute);
                        // A missing FreightWeight is parsed as 0, and the null-conditional
                        // SetValue then writes nothing. A present value such as "2.5" is read with
                        // the invariant culture, so the decimal point parses the same under any
                        // locale, and is then multiplied by Mass.TonUS.
                        var freightWeightAttribute = trainModel.Attribute("FreightWeight")
                            ; var weightFreightTon = double.Parse(freightWeightAttribute?.Value ?? "0", CultureInfo.InvariantCulture)
                            * ZenteLor.Physics.Mass.TonUS;
                        freightWeightAttribute?.SetValue(weightFreightTon.Get());
                        // Only this branch marks the weight as Mass.TonUS, which matches the
                        // rescaling just done.
                        AddFreightWeightUnitAttribute(trainModel, true);
                    }
                    else
                    {
                        AddFreightWeightUnitAttribute(trainModel, false);
                    }
                }
                // Fails to convert the other vehicle types as we do not know their custom units.
                standardVehicleModels.Execute(x => AddFreightWeightUnitAttribute(x, false));
                marineModels.Execute(x => AddFreightWeightUnitAttribute(x, false));
                aircraftModels.Execute(x => AddFreightWeightUnitAttribute(x, false));
                otherModels.Execute(x => AddFreightWeightUnitAttribute(x, false));

                void AddFreightWeightUnitAttribute(XElement element, bool isUSTon)
                {
                    // XElement.Add throws if the element already has a FreightWeightUnit
                    // attribute, so each model must pass through here only once.
                    var freightWeightUnit = new XAttribute(
                        "FreightWeightUnit", isUSTon ? "Mass.TonUS" : "Mass.Ton");
                    element.Add(freightWeightUnit);
                }
        }
    }
}
