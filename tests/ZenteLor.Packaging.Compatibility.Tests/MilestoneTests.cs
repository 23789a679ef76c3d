using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;
using ZenteLor.Packaging.V8;
using ZenteLor.Store;
using ZenteLor.UserReport;
using static ZenteLor.Packaging.Compatibility.Tests.Packages;

namespace ZenteLor.Packaging.Compatibility.Tests
{
	public class MilestoneTests
	{
		private const string EnergyNs = "http://schemas.zentelor.net/dotret/v5/energyModel";
		private static readonly XNamespace E = EnergyNs;

		[Fact]
		public void NasaWeatherTableWithoutIdGetsTheIdItsInputOwns()
		{
			var hub = SavedHub(Apply("8.1.0.0", Package(Hub(
				"<RegressionBaseline/><RegressionDailyBaseline/><WeatherTable IsFilledByNasa='True'/><WeatherTable c:id='12' IsFilledByNasa='true'/><WeatherTable/>"))));

			Assert.NotNull(hub.Descendants(P + "RegressionBaseline.UserDefinedEquationPeriodSpan").Single().Element(P + "PeriodSpanSettings"));
			Assert.NotNull(hub.Descendants(P + "RegressionDailyBaseline.NonRoutineAdjustment").Single().Descendants(C + "XList").Single());
			var tables = hub.Descendants(P + "WeatherTable").ToList();
			Assert.Equal(new[] { "4000000", "12", null }, tables.Select(t => (string)t.Attribute(C + "id")));
			Assert.Equal(new[] { "4000000", "12", null }, tables.Select(t => (string)t.Descendants(P + "NasaPowerTableInput").SingleOrDefault()?.Attribute("Owner")));
		}

		[Fact]
		public void DurationColumnBehaviorGetsDaysAsItsUnit()
		{
			var package = Apply("8.1.0.22", Package(Hub("<DurationColumnBehavior/>")));

			Assert.Equal("3", SavedHub(package).Descendants(P + "DurationColumnBehavior").Single().Attribute("DurationUnit").Value);
		}

		[Fact]
		public void TrainFreightWeightInUSTonsBecomesKilograms()
		{
			var package = Apply("8.1.0.37", Package(Doc("facility/Energy.xml", EnergyNs,
				"<FleetModel><TrainItemModel CustomConsumptionUnit='4' FreightWeight='2'/><TrainItemModel CustomConsumptionUnit='2' FreightWeight='2'/><MarineItemModel/></FleetModel>")));

			var fleet = Saved(package, "facility/Energy.xml").Descendants(E + "FleetModel").Single().Elements().ToList();
			Assert.Equal(new[] { "1", "2", null }, fleet.Select(m => (string)m.Attribute("CustomConsumptionUnit")));
			Assert.Equal(1814.36948, (double)fleet[0].Attribute("FreightWeight"), 6);
			Assert.Equal("2", (string)fleet[1].Attribute("FreightWeight"));
			Assert.Equal(new[] { "2", null, null }, fleet.Select(m => (string)m.Attribute("EfficiencyMethod")));
			Assert.Equal(new[] { "Mass.TonUS", "Mass.Ton", "Mass.Ton" }, fleet.Select(m => (string)m.Attribute("FreightWeightUnit")));
		}

		private static readonly Guid TableId = Guid.NewGuid(), BeginId = Guid.NewGuid(), OtherId = Guid.NewGuid();

		// A NASA weather table over a data package of two days, with its view in ui.xml.
		private static ProjectPackagePart WeatherPackage()
		{
			var table = new DataTable("weather");
			table.Columns.Add("start_time", typeof(DateTime));
			table.Rows.Add(new DateTime(2020, 1, 2));
			table.Rows.Add(new DateTime(2020, 1, 1));
			var tableXml = new StringWriter();
			table.WriteXml(tableXml, XmlWriteMode.WriteSchema);
			return Package(
				Hub($@"<WeatherTable c:id='7' cuid='42' IsFilledByNasa='true' SourceTableId='{TableId}'><WeatherTable.Table><BehavioralTable><BehavioralTable.Behaviors><c:XList>
					<c:XEntry><SourceColumnBehavior c:id='8'><SourceColumnBehavior.Columns><c:XList><c:XEntry><SourceColumn c:id='9' Id='{BeginId}' CodeName='start_time' Type='1025'/></c:XEntry></c:XList></SourceColumnBehavior.Columns></SourceColumnBehavior></c:XEntry>
					<c:XEntry><DegreeDayColumnBehavior MethodType='0'/></c:XEntry><c:XEntry><DegreeDayColumnBehavior MethodType='1'/></c:XEntry>
					</c:XList></BehavioralTable.Behaviors></BehavioralTable></WeatherTable.Table></WeatherTable>"),
				("tables/index.xml", $"<ContentTableIndex><DataPackage Id='{TableId}'><Column Id='{BeginId}' Name='start_time' Type='Time'/></DataPackage></ContentTableIndex>"),
				($"tables/{TableId}.xml", tableXml.ToString()),
				("supplements/ui.xml", $"<ui><view id='me42'><values><value key='ColumnOrder' value='{OtherId};{BeginId}'/><value key='ColumnWidth' value='10;20'/><value key='ColumnVisibility' value='1;0'/></values></view></ui>"));
		}

		[Fact]
		public void WeatherTableGetsEndTimeAndDurationColumnsInTheModelAndItsView()
		{
			var package = Apply("8.1.0.78", WeatherPackage());

			var hub = SavedHub(package);
			var end = hub.Descendants(P + "SourceColumn").Single(c => (string)c.Attribute("CodeName") == "end_time");
			Assert.Equal(("10", "1026", "8"), ((string)end.Attribute(C + "id"), (string)end.Attribute("Type"), (string)end.Attribute("SourceColumnBehavior")));
			var duration = hub.Descendants(P + "DurationColumnBehavior").Single();
			Assert.Equal(("9", "10", "9,10"), ((string)duration.Attribute("BeginColumn"), (string)duration.Attribute("EndColumn"), (string)duration.Attribute("ColumnDependencies")));
			Assert.Equal("7", (string)hub.Descendants(P + "NasaPowerTableInput").Single().Attribute("Owner"));
			var degreeDays = hub.Descendants(P + "DegreeDayColumnBehavior").ToList();
			Assert.Equal(("9", "10"), ((string)degreeDays[0].Attribute("BeginCol"), (string)degreeDays[0].Attribute("EndCol")));
			Assert.Null(degreeDays[1].Attribute("BeginCol"));
			var values = Saved(package, "supplements/ui.xml").Descendants("value").Select(v => (string)v.Attribute("value")).ToList();
			Assert.Equal($"{OtherId:N};{BeginId:N};{Guid.Parse((string)end.Attribute("Id")):N};{Guid.Parse((string)duration.Attribute("Id")):N}", values[0]);
			Assert.Equal(new[] { "10;20;0;0", "1;0;1;1" }, values.Skip(1));
		}
	}
}
