/*
 * Checks the compatibility milestones one version at a time. Each test builds a small package of
 * XML entries, runs Apply with that milestone's version, and asserts on the documents read back
 * with Saved and SavedHub. The weather tests also go through the store, where a data table, the
 * table index and a view supplement change together. The last test runs every milestone through
 * the host's Program.Apply.
 */
using System;
using System.Data;
using System.Globalization;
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
		/// <summary>
		/// The energy model's namespace: E names elements in facility/Energy.xml, while hub
		/// elements are read with P and list elements with C.
		/// </summary>
		private const string EnergyNs = "http://schemas.zentelor.net/dotret/v5/energyModel";
		private static readonly XNamespace E = EnergyNs;

		[Fact]
		public void TemporaryDataPackagesAreDroppedAndKnownFuelUnitsFixed()
		{
			// Only the data package marked IsTemporary='true' should go; the other has no
			// IsTemporary attribute at all and must be kept.
			Guid temporary = Guid.NewGuid(), kept = Guid.NewGuid();
			var package = Apply("8.0.1.29", Package(
				("tables/index.xml", $"<ContentTableIndex><DataPackage Id='{temporary}' IsTemporary='true'/><DataPackage Id='{kept}'/></ContentTableIndex>"),
				Hub("<SourceColumn Fuel='21e9ef08-891a-4926-989c-006e8c97029a' Unit='Volume.Liter'/><SourceColumn Fuel='00000000-0000-0000-0000-000000000001' Unit='Volume.Liter'/>")));

			Assert.Equal(new[] { kept.ToString() }, Saved(package, "tables/index.xml").Root.Elements().Select(p => (string)p.Attribute("Id")));
			var columns = SavedHub(package).Descendants(P + "SourceColumn").ToList();
			// Only the first column's fuel id has its litres turned into kilograms with a
			// TextualUnit placeholder; the column with the other fuel id keeps Volume.Liter and
			// gets no TextualUnit.
			Assert.Equal(new[] { "Mass.Kilogram", "Volume.Liter" }, columns.Select(c => (string)c.Attribute("Unit")));
			Assert.Equal(new[] { "{{xKilogramSymbol}}", null }, columns.Select(c => (string)c.Attribute("TextualUnit")));
		}

		[Fact]
		public void NasaWeatherTableWithoutIdGetsTheIdItsInputOwns()
		{
			// There are three weather tables: one filled by NASA with no c:id (note 'True' in
			// capitals), one filled by NASA with c:id 12, and one not filled by NASA.
			var hub = SavedHub(Apply("8.1.0.0", Package(Hub(
				"<RegressionBaseline/><RegressionDailyBaseline/><WeatherTable IsFilledByNasa='True'/><WeatherTable c:id='12' IsFilledByNasa='true'/><WeatherTable/>"))));

			// Both baselines gain a new child: the user-defined equation period span with its
			// settings, and the daily non-routine adjustment holding one list.
			Assert.NotNull(hub.Descendants(P + "RegressionBaseline.UserDefinedEquationPeriodSpan").Single().Element(P + "PeriodSpanSettings"));
			Assert.NotNull(hub.Descendants(P + "RegressionDailyBaseline.NonRoutineAdjustment").Single().Descendants(C + "XList").Single());
			var tables = hub.Descendants(P + "WeatherTable").ToList();
			// The first table gets c:id 4000000 and its new NasaPowerTableInput is owned by that
			// id. The second table's input is owned by its own 12. The third gets neither, so both
			// projections give null.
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
		public void PerformanceFiltersOfAnalyticsAreMerged()
		{
			const string Portfolio = "http://schemas.zentelor.net/dotret/v5/portfolio";
			var package = Apply("8.1.0.8", Package(Doc("portfolio/Analytics.xml", Portfolio, "<PerformanceDifferenceFilter/><PerformanceComparisonFilter/><OtherFilter/>")));

			// Both performance filter kinds are renamed PerformanceFilter in place, keeping their
			// order, and OtherFilter is untouched.
			Assert.Equal(new[] { "PerformanceFilter", "PerformanceFilter", "OtherFilter" }, Saved(package, "portfolio/Analytics.xml").Root.Elements().Select(e => e.Name.LocalName));
		}

		[Fact]
		public void EnergySourcesGoIntoAListAndAdjustmentsGetMonthlyLines()
		{
			var package = Apply("8.1.0.16", Package(
				Doc("facility/Energy.xml", EnergyNs, "<UserDefinedEnergyModel><Sources><Source/></Sources></UserDefinedEnergyModel>"),
				Hub("<NonRoutineAdjustment><NonRoutineAdjustmentLine/></NonRoutineAdjustment>")));

			var list = Saved(package, "facility/Energy.xml").Descendants(E + "Sources").Single().Elements().Single();
			// The lone Source ends up wrapped as an XList with absCount '1', then an XEntry, then
			// the Source.
			Assert.Equal((C + "XList", "1", "Source"), (list.Name, (string)list.Attribute("absCount"), list.Element(C + "XEntry").Elements().Single().Name.LocalName));
			var adjustment = SavedHub(package).Descendants(P + "NonRoutineAdjustment").Single();
			Assert.NotNull(adjustment.Element(P + "AdjustmentLine"));
			// There is one MonthlyAdjustmentLine per month, numbered 1 to 12 in order.
			Assert.Equal(Enumerable.Range(1, 12).Select(m => m.ToString()), adjustment.Descendants(C + "MonthlyAdjustmentLine").Select(l => (string)l.Attribute("Month")));
			Assert.NotNull(adjustment.Element(P + "NonRoutineAdjustment.MonthlyPeriodSpanSettings").Element(P + "PeriodSpanSettings"));
			// Without a user-defined energy model, the adjustments are migrated all the same.
			Assert.Equal(12, SavedHub(Apply("8.1.0.16", Package(Hub("<NonRoutineAdjustment/>")))).Descendants(C + "MonthlyAdjustmentLine").Count());
		}

		[Fact]
		public void OtherIncomeRateGetsEnergyAndPowerUnits()
		{
			var financial = Saved(Apply("8.1.0.20", Package(("facility/Financial.xml", "<Financial xmlns='http://schemas.zentelor.net/dotret/v5/financial' oiRateUnit='EnergyRate./KiloWattHour'/>"))), "facility/Financial.xml").Root;

			// The old oiRateUnit value is copied to the energy unit, and the power unit is set to
			// PowerRate./KiloWatt.
			Assert.Equal(("EnergyRate./KiloWattHour", "PowerRate./KiloWatt"), ((string)financial.Attribute("oiRateEnergyUnit"), (string)financial.Attribute("oiRatePowerUnit")));
		}

		[Fact]
		public void BaselinesGetASeasonFullResultTable()
		{
			var hub = SavedHub(Apply("8.1.0.25", Package(Hub("<RegressionBaseline/><RegressionDailyBaseline/>"))));

			Assert.NotNull(hub.Descendants(P + "RegressionBaseline.SeasonFullBaselineResultTable").Single().Element(P + "BehavioralTable").Attribute("Id"));
			Assert.NotNull(hub.Descendants(P + "RegressionDailyBaseline.SeasonFullBaselineResultTable").Single().Descendants(C + "XList").Single());
		}

		[Fact]
		public void CombinedBaselineGetsADailyResultTable()
		{
			var hub = SavedHub(Apply("8.1.0.31", Package(Hub("<CombinedBaseline/>"))));

			// The new daily result table starts as an empty list, so absCount is '0'.
			Assert.Equal("0", (string)hub.Descendants(P + "CombinedBaseline.DailyResultTable").Single().Descendants(C + "XList").Single().Attribute("absCount"));
		}

		[Fact]
		public void TrainFreightWeightInUSTonsBecomesKilograms()
		{
			// Only the first train uses CustomConsumptionUnit 4; the marine item has neither a
			// unit nor a weight.
			var package = Apply("8.1.0.37", Package(Doc("facility/Energy.xml", EnergyNs,
				"<FleetModel><TrainItemModel CustomConsumptionUnit='4' FreightWeight='2'/><TrainItemModel CustomConsumptionUnit='2' FreightWeight='2'/><MarineItemModel/></FleetModel>")));

			var fleet = Saved(package, "facility/Energy.xml").Descendants(E + "FleetModel").Single().Elements().ToList();
			// CustomConsumptionUnit 4 becomes 1, 2 is kept, and a missing one stays missing.
			Assert.Equal(new[] { "1", "2", null }, fleet.Select(m => (string)m.Attribute("CustomConsumptionUnit")));
			// The expected value is 2 US tons × 907.18474 kg = 1814.36948 kg, compared to six
			// decimal places; the second train's weight stays '2'.
			Assert.Equal(1814.36948, (double)fleet[0].Attribute("FreightWeight"), 6);
			Assert.Equal("2", (string)fleet[1].Attribute("FreightWeight"));
			// Only the converted train gets EfficiencyMethod '2'. Every item gets a
			// FreightWeightUnit: Mass.TonUS for the converted one and Mass.Ton for the others.
			Assert.Equal(new[] { "2", null, null }, fleet.Select(m => (string)m.Attribute("EfficiencyMethod")));
			Assert.Equal(new[] { "Mass.TonUS", "Mass.Ton", "Mass.Ton" }, fleet.Select(m => (string)m.Attribute("FreightWeightUnit")));
		}

		[Fact]
		public void EventLogEndDatesColumnsAndFuelRegressionsAreUpdated()
		{
			var hub = SavedHub(Apply("8.1.0.41", Package(Hub(
				"<EventLogRow EndDate='2020-01-31T00:00:00'/><EventLogRow/><EventLogAdditionalColumn DisplayName='Shift'/><FuelRegressionTuple Regressions='Gas,Oil'/>"))));

			// An end date moves one day later, so 2020-01-31 becomes 2020-02-01; a row without
			// EndDate stays without one.
			Assert.Equal(new[] { "2020-02-01T00:00:00", null }, hub.Descendants(P + "EventLogRow").Select(r => (string)r.Attribute("EndDate")));
			var column = hub.Descendants(P + "EventLogAdditionalColumn").Single();
			// The additional column gets a new Guid Id, and its DisplayName is carried over as
			// Name.
			Assert.True(Guid.TryParse((string)column.Attribute("Id"), out _));
			Assert.Equal("Shift", (string)column.Attribute("Name"));
			var tuple = hub.Descendants(P + "FuelRegressionTuple").Single();
			Assert.Null(tuple.Attribute("Regressions"));
			// The comma list 'Gas,Oil' is removed and becomes one MultiAnalysisTuple per entry, in
			// order.
			Assert.Equal(new[] { "Gas", "Oil" }, tuple.Descendants(P + "MultiAnalysisTuple").Select(t => (string)t.Attribute("BaseAnalysis")));
		}

		[Fact]
		public void OldDurationTypesMapToDateTimeUnitsAndOthersStay()
		{
			var hub = SavedHub(Apply("8.1.0.54", Package(Hub(
				"<BarAndPieGraph DurationType='0'/><BarAndPieGraph DurationType='1'/><BarAndPieGraph DurationType='2'/><BarAndPieGraph DurationType='3'/><TimeSeriesAnalysis DurationType='1'/>"))));

			// DurationType 0, 1 and 2 map to 5, 4 and 6, while 3 stays 3. The TimeSeriesAnalysis
			// check shows the mapping is not limited to BarAndPieGraph.
			Assert.Equal(new[] { "5", "4", "6", "3" }, hub.Descendants(P + "BarAndPieGraph").Select(g => (string)g.Attribute("DurationType")));
			Assert.Equal("4", (string)hub.Descendants(P + "TimeSeriesAnalysis").Single().Attribute("DurationType"));
		}

		[Fact]
		public void NonRoutineAdjustmentGetsCusumUpdateSpanSettings()
		{
			var hub = SavedHub(Apply("8.1.0.58", Package(Hub("<NonRoutineAdjustment/>"))));

			// The new CusumUpdateSpanSettings starts with HasBeginDate set to false.
			Assert.Equal("false", (string)hub.Descendants(P + "NonRoutineAdjustment.CusumUpdateSpanSettings").Single().Element(P + "PeriodSpanSettings").Attribute("HasBeginDate"));
		}

		/// <summary>
		/// These ids are fixed for the run, so WeatherPackage and the assertions agree on the data
		/// package, start column and other column ids.
		/// </summary>
		private static readonly Guid TableId = Guid.NewGuid(), BeginId = Guid.NewGuid(), OtherId = Guid.NewGuid();

		// A NASA weather table over a data package of two days, with its view in ui.xml.
		private static ProjectPackagePart WeatherPackage()
		{
			// The two rows are in descending order, so the earliest start time, 2020-01-01, is not
			// the first row.
			var table = new DataTable("weather");
			table.Columns.Add("start_time", typeof(DateTime));
			table.Rows.Add(new DateTime(2020, 1, 2));
			table.Rows.Add(new DateTime(2020, 1, 1));
			var tableXml = new StringWriter();
			// WriteSchema keeps the column's DateTime type when the store reads the table back.
			table.WriteXml(tableXml, XmlWriteMode.WriteSchema);
			// The hub's start_time SourceColumn and the index's Column share BeginId. The ui.xml
			// view, whose id carries the table's cuid 42, lists OtherId before BeginId, with
			// widths 10;20 and visibility 1;0. Only the first DegreeDayColumnBehavior has
			// MethodType 0.
			return Package(
				Hub($@"<WeatherTable c:id='7' cuid='42' IsFilledByNasa='true' SourceTableId='{TableId}'><WeatherTable.Table><BehavioralTable><BehavioralTable.Behaviors><c:XList>
					<c:XEntry><SourceColumnBehavior c:id='8'><SourceColumnBehavior.Columns><c:XList><c:XEntry><SourceColumn c:id='9' Id='{BeginId}' CodeName='start_time' Type='1025'/></c:XEntry></c:XList></SourceColumnBehavior.Columns></SourceColumnBehavior></c:XEntry>
					<c:XEntry><DegreeDayColumnBehavior MethodType='0'/></c:XEntry><c:XEntry><DegreeDayColumnBehavior MethodType='1'/></c:XEntry>
					</c:XList></BehavioralTable.Behaviors></BehavioralTable></WeatherTable.Table></WeatherTable>"),
				("tables/index.xml", $"<ContentTableIndex><DataPackage Id='{TableId}'><Column Id='{BeginId}' Name='start_time' Type='Time'/><Column Id='{OtherId}' Name='temp' Type='Double'/></DataPackage></ContentTableIndex>"),
				($"tables/{TableId}.xml", tableXml.ToString()),
				("supplements/ui.xml", $"<ui><view id='me42'><values><value key='ColumnOrder' value='{OtherId};{BeginId}'/><value key='ColumnWidth' value='10;20'/><value key='ColumnVisibility' value='1;0'/></values></view></ui>"));
		}

		[Fact]
		public void WeatherTableGetsEndTimeAndDurationColumnsInTheModelAndItsView()
		{
			var package = Apply("8.1.0.78", WeatherPackage());

			var hub = SavedHub(package);
			// The added end_time column takes c:id 10, one past the highest existing id 9, and
			// points to its behavior's c:id 8.
			var end = hub.Descendants(P + "SourceColumn").Single(c => (string)c.Attribute("CodeName") == "end_time");
			Assert.Equal(("10", "1026", "8"), ((string)end.Attribute(C + "id"), (string)end.Attribute("Type"), (string)end.Attribute("SourceColumnBehavior")));
			var duration = hub.Descendants(P + "DurationColumnBehavior").Single();
			// The duration column runs from begin column 9 to end column 10 and depends on both.
			Assert.Equal(("9", "10", "9,10"), ((string)duration.Attribute("BeginColumn"), (string)duration.Attribute("EndColumn"), (string)duration.Attribute("ColumnDependencies")));
			// The NASA input is owned by the weather table's c:id 7.
			Assert.Equal("7", (string)hub.Descendants(P + "NasaPowerTableInput").Single().Attribute("Owner"));
			var degreeDays = hub.Descendants(P + "DegreeDayColumnBehavior").ToList();
			Assert.Equal(("9", "10"), ((string)degreeDays[0].Attribute("BeginCol"), (string)degreeDays[0].Attribute("EndCol")));
			// Only the MethodType 0 degree-day behavior gets begin and end columns.
			Assert.Null(degreeDays[1].Attribute("BeginCol"));
			var values = Saved(package, "supplements/ui.xml").Descendants("value").Select(v => (string)v.Attribute("value")).ToList();
			// The new end and duration ids are appended after the existing order. Every id,
			// including the two that were already there in hyphenated form, is expected in N form
			// (32 hex digits, no hyphens).
			Assert.Equal($"{OtherId:N};{BeginId:N};{Guid.Parse((string)end.Attribute("Id")):N};{Guid.Parse((string)duration.Attribute("Id")):N}", values[0]);
			// Each new column adds a width of 0 and a visibility of 1.
			Assert.Equal(new[] { "10;20;0;0", "1;0;1;1" }, values.Skip(1));
		}

		[Fact]
		public void WeatherDataGetsEndTimesAndTheNasaInputStartsAtItsFirstRow()
		{
			var package = Apply("8.1.0.78", WeatherPackage());
			((IStoreMilestone)Milestone("8.1.0.78")).ApplyStoreChange(package, new StoreContentManager(package), new DeserializationOutcome());

			var table = new StoreContentManager(package).GetDataPackage(TableId).Table;
			// Each row gets an end_time one day after its start_time, in the table's row order:
			// 01-02 gives 01-03, and 01-01 gives 01-02.
			Assert.Equal(new[] { new DateTime(2020, 1, 3), new DateTime(2020, 1, 2) }, table.Rows.Cast<DataRow>().Select(r => (DateTime)r["end_time"]));
			var endId = SavedHub(package).Descendants(P + "SourceColumn").Single(c => (string)c.Attribute("CodeName") == "end_time").Attribute("Id").Value;
			var index = Saved(package, "tables/index.xml").Descendants("Column").Select(c => ((string)c.Attribute("Id"), (string)c.Attribute("Name"), (string)c.Attribute("Type")));
			// The index gains end_time as a Time column after the two existing ones, with the same
			// id the hub gives that column.
			Assert.Equal(new[] { (BeginId.ToString(), "start_time", "Time"), (OtherId.ToString(), "temp", "Double"), (Guid.Parse(endId).ToString(), "end_time", "Time") }, index);
			// StartTime is the earliest start_time, 2020-01-01, even though that is the second
			// row.
			Assert.Equal(new DateTime(2020, 1, 1), (DateTime)SavedHub(package).Descendants(P + "NasaPowerTableInput").Single().Attribute("StartTime"));
		}

		[Fact]
		public void ControlChartLowerBoundBecomesAFlag()
		{
			var hub = SavedHub(Apply("8.1.0.82", Package(Hub("<RegressionControlChartLimits HasLowerBound='12'/><RegressionControlChartLimits/>"))));

			// Any HasLowerBound value that is present, here '12', becomes 'true'; a missing one
			// becomes 'false'.
			Assert.Equal(new[] { "true", "false" }, hub.Descendants(P + "RegressionControlChartLimits").Select(l => (string)l.Attribute("HasLowerBound")));
		}

		[Fact]
		public void SolarRadiationBecomesDailyAndGroupedColumnsMerge()
		{
			var package = Apply("8.1.0.93", Package(
				Doc("facility/Site.xml", "http://schemas.zentelor.net/dotret/v5/climate", "<Climate solarRadUnit='SolarRadiation.KWhm2'/>"),
				Hub(@"<SourceColumn Unit='SolarRadiation.KWhm2'/><LocationClimateData Unit='Temperature.C'/>
					<SourceTable><SourceTable.Table><BehavioralTable><BehavioralTable.Behaviors><c:XList>
					<c:XEntry><MergeColumnBehavior c:id='3' CodeName='gross' SourceTable='t1' SourceDataColumn='d1'/></c:XEntry>
					<c:XEntry><GroupByBehavior><c:XList><c:XEntry><GroupByColumn cuid='u' Name='Gross' CodeName='gross' Type='5' Id='g' c:id='4'/></c:XEntry></c:XList></GroupByBehavior></c:XEntry>
					</c:XList></BehavioralTable.Behaviors></BehavioralTable></SourceTable.Table></SourceTable>")));

			var hub = SavedHub(package);
			// KWhm2 units become daily units in both the hub and the site climate; the temperature
			// unit is left alone.
			Assert.Equal("DailySolarRadiation.KWhm2", (string)hub.Descendants(P + "SourceColumn").Single().Attribute("Unit"));
			Assert.Equal("Temperature.C", (string)hub.Descendants(P + "LocationClimateData").Single().Attribute("Unit"));
			Assert.Equal("DailySolarRadiation.KWhm2", (string)Saved(package, "facility/Site.xml").Root.Element("{http://schemas.zentelor.net/dotret/v5/climate}Climate").Attribute("solarRadUnit"));
			Assert.Empty(hub.Descendants(P + "GroupByColumn"));
			// The group-by column with CodeName 'gross' is merged into the MergeColumnBehavior
			// with the same CodeName. The result is the last such behavior and sits in an XEntry.
			// It takes the group column's c:id 4, keeps the source table and data column, and
			// records the old behavior's c:id 3 as OriginColumn.
			var merged = hub.Descendants(P + "MergeColumnBehavior").Last();
			Assert.Equal(C + "XEntry", merged.Parent.Name);
			Assert.Equal(("gross", "4", "t1", "d1", "3"), ((string)merged.Attribute("CodeName"), (string)merged.Attribute(C + "id"), (string)merged.Attribute("SourceTable"), (string)merged.Attribute("SourceDataColumn"), (string)merged.Attribute("OriginColumn")));
		}

		[Fact]
		public void MeterReaderDifferenceColumnsBecomeGroupByColumns()
		{
			var hub = SavedHub(Apply("8.1.1.21", Package(Hub(
				"<GroupByTable><GroupByBehavior><c:XList/></GroupByBehavior><c:XEntry><MeterReaderDifferenceColumnBehavior Id='m' Name='Meter' c:id='6' Other='x'/></c:XEntry></GroupByTable>"))));

			// The meter reader behavior is replaced by a GroupByColumn in the group-by behavior's
			// list. The column keeps Id, Name and c:id, gets Type 69647, and loses the other
			// attribute.
			Assert.Empty(hub.Descendants(P + "MeterReaderDifferenceColumnBehavior"));
			var column = hub.Descendants(C + "XList").Single().Element(C + "XEntry").Element(P + "GroupByColumn");
			Assert.Equal(("m", "Meter", "6", "69647", null), ((string)column.Attribute("Id"), (string)column.Attribute("Name"), (string)column.Attribute(C + "id"), (string)column.Attribute("Type"), (string)column.Attribute("Other")));
		}

		[Theory]
		[InlineData("<DicEntry key='0' value='50.5'/>", 50.5)]
		[InlineData("", 100)]
		public void EnergyProductionCostThresholdIsStoredPerJoule(string entry, double perMegaWattHour)
		{
			// On a machine whose culture writes numbers with a decimal comma.
			var culture = CultureInfo.CurrentCulture;
			// de-DE writes decimals with a comma, while the assertions read with the
			// culture-invariant XAttribute cast. So the threshold has to be written and read
			// independently of the current culture.
			CultureInfo.CurrentCulture = new CultureInfo("de-DE");
			ProjectPackagePart package;
			try
			{
				package = Apply("8.2.0.1", Package(
					Doc("facility/Statistical.xml", "http://schemas.zentelor.net/dotret/v5/risk", $"<sensitivityAnalysis><sensitivityAnalysis.Thresholds><Dic>{entry}</Dic></sensitivityAnalysis.Thresholds></sensitivityAnalysis>"),
					Hub("<DataSummaryAnalysisGraph/>")));
			}
			finally
			{
				// The culture is restored in finally, so a failing Apply leaves it unchanged for
				// later tests on this thread.
				CultureInfo.CurrentCulture = culture;
			}

			var analysis = Saved(package, "facility/Statistical.xml").Root.Elements().Single();
			// The per-MWh value is divided by 3.6e9 joules per MWh. The entry 50.5 gives about
			// 1.4028e-8; with no entry, the default 100 gives about 2.7778e-8. Both are compared
			// to fifteen decimal places.
			Assert.Equal(perMegaWattHour / 3.6e9, (double)analysis.Attribute("EnergyProductionCostThreshold"), 15);
			Assert.Equal("EnergyRate./MegawattHour", (string)analysis.Attribute("EnergyProductionCostUnit"));
			var hub = SavedHub(package);
			// The hub root gets c:id 10432123, and the summary graph's Performance points to that
			// same id.
			Assert.Equal(("10432123", "10432123"), ((string)hub.Root.Attribute(C + "id"), (string)hub.Descendants(P + "DataSummaryAnalysisGraph").Single().Attribute("Performance")));
		}

		[Fact]
		public void OnlyNonDailyBaselinesAreNotWeighted()
		{
			var hub = SavedHub(Apply("8.2.1.7", Package(Hub("<RegressionBaseline/><RegressionDailyBaseline/>"))));

			// Only RegressionBaseline is marked not weighted; RegressionDailyBaseline gets
			// 'false'.
			Assert.Equal(new[] { "true", "false" }, hub.Root.Elements().Select(b => (string)b.Attribute("IsNotWeighted")));
		}

		[Fact]
		public void WasteAndWaterColumnsGetTheirCategories()
		{
			var hub = SavedHub(Apply("8.2.1.19", Package(Hub(
				"<WasteTable><SourceColumn Type='4398' WasteType='7'/><SourceColumn Type='4398' WasteType='3'/></WasteTable><SourceTable TableType='20480' Category='Drinking'><SourceColumn Type='4399'/><SourceColumn Type='5'/></SourceTable><SourceTable TableType='20480' Category='Irrigation'><SourceColumn Type='4399'/></SourceTable>"))));

			var waste = hub.Descendants(P + "WasteTable").Single();
			// WasteType 7 gives Plastic and Recycling, 3 gives Fuel with no second category, and
			// the table takes the pair of its first column.
			Assert.Equal(new[] { ("{{Plastic}}", "{{Recycling}}"), ("{{Fuel}}", null) }, waste.Elements().Select(c => ((string)c.Attribute("Category"), (string)c.Attribute("Category2"))));
			Assert.Equal(("{{Plastic}}", "{{Recycling}}"), ((string)waste.Attribute("Category"), (string)waste.Attribute("Category2")));
			// In tables of TableType 20480, columns of Type 4399 take the table's Category, and
			// other types get none.
			Assert.Equal(new[] { "Drinking", null, "Irrigation" }, hub.Root.Elements(P + "SourceTable").Elements().Select(c => (string)c.Attribute("Category")));
		}

		[Fact]
		public void UnsupportedRegressionEquationBecomesTheDefaultWithAWarning()
		{
			var report = new Report();
			var hub = SavedHub(Apply("8.2.1.19", Package(Hub(
				@"<RegressionRoot Name='Gas'><RegressionBaseline EquationId='4'><RegressionSelectedVariable/><RegressionSelectedVariable/></RegressionBaseline></RegressionRoot>
				<RegressionRoot Name='Oil'><RegressionDailyBaseline EquationId='4'><RegressionSelectedVariable/></RegressionDailyBaseline></RegressionRoot>")), report));

			// The catalogue lists one equation for several variables, so the two-variable
			// baseline's EquationId 4 falls back to 1. It lists six for one variable, so the daily
			// baseline keeps 4.
			Assert.Equal(new[] { "1", "4" }, hub.Descendants().Where(e => e.Attribute("EquationId") != null).Select(b => (string)b.Attribute("EquationId")));
			var warning = Assert.Single(report.Warnings);
			// Only the fallback is reported, and its message starts with the root's Name.
			Assert.StartsWith("Gas : {{EquationNotSupported}}", warning.message);
		}

		[Fact]
		public void FuelCasesMergeColumnsAndGroupByDatesAreRefactored()
		{
			var package = Apply("8.2.1.37", Package(
				Doc("facility/Energy.xml", EnergyNs, @"<UDEnergyModelFuelModel BCFuelConsumption='10' PCFuelConsumption='8' PCInitialCosts='500' BCSelectedFuel='Gas'>
					<UDEnergyModelFuelModel.BCUserDefinedFuel><Fuel Name='b'/></UDEnergyModelFuelModel.BCUserDefinedFuel><UDEnergyModelFuelModel.PCUserDefinedFuel><Fuel Name='p'/></UDEnergyModelFuelModel.PCUserDefinedFuel></UDEnergyModelFuelModel>"),
				Hub("<MergeColumnBehavior SourceDataColumn='d1'/><GroupByTable GroupByType='1' UserDefinedBeginDate='x'/><GroupByTable GroupByType='4' UserDefinedBeginDate='x'/>")));

			// The BC and PC attributes and user-defined fuels move into base and proposed case
			// models with the prefix dropped, and no UserDefinedFuel is left on the model itself.
			var model = Saved(package, "facility/Energy.xml").Descendants(E + "UDEnergyModelFuelModel").Single();
			var baseCase = model.Element(E + "UDEnergyModelFuelModel.BaseCase").Element(E + "UDEnergyModelFuelCaseModel");
			var proposedCase = model.Element(E + "UDEnergyModelFuelModel.ProposedCase").Element(E + "UDEnergyModelFuelCaseModel");
			Assert.Equal(("10", "Gas", "b"), ((string)baseCase.Attribute("FuelConsumption"), (string)baseCase.Attribute("SelectedFuel"), (string)baseCase.Element(E + "UDEnergyModelFuelCaseModel.UserDefinedFuel").Element(E + "Fuel").Attribute("Name")));
			Assert.Equal(("8", "500", "p"), ((string)proposedCase.Attribute("FuelConsumption"), (string)proposedCase.Attribute("InitialCosts"), (string)proposedCase.Element(E + "UDEnergyModelFuelCaseModel.UserDefinedFuel").Element(E + "Fuel").Attribute("Name")));
			Assert.Empty(model.Elements(E + "UDEnergyModelFuelCaseModel.UserDefinedFuel"));
			var hub = SavedHub(package);
			// SourceDataColumn is carried over as OriginColumn.
			Assert.Equal("d1", (string)hub.Descendants(P + "MergeColumnBehavior").Single().Attribute("OriginColumn"));
			// GroupByType 1 loses its UserDefinedBeginDate, while type 4 keeps it.
			Assert.Equal(new[] { null, "x" }, hub.Descendants(P + "GroupByTable").Select(g => (string)g.Attribute("UserDefinedBeginDate")));
		}

		[Fact]
		public void SolarRadiationColumnsGetUnitsAndIdeogramsGetEnums()
		{
			const string Common = "http://schemas.zentelor.net/dotret/v5/common";
			var package = Apply("8.2.1.42", Package(
				Hub(@"<SourceColumn Type='37269' TextualUnit='{{xKiloWattHourPerSquareMetrePerDaySymbol}}'/><SourceColumn Type='37269' TextualUnit='{{xKiloWattHourPerSquareFeetPerDaySymbol}}'/>
					<SourceColumn Type='37269' TextualUnit='{{xKiloWattHourPerSquareFeetPerDaySymbol}}' Unit='Other'/>"),
				Doc("portfolio/Dashboard.xml", Common, "<DashboardCustomIdeogramPart IsGreen='true' IsArrowUp='false'/>")));

			// Per-square-metre and per-square-foot daily TextualUnits give KWhm2d and KWhft2d; a
			// column that already has a Unit keeps it.
			Assert.Equal(new[] { "KWhm2d", "KWhft2d", "Other" }, SavedHub(package).Descendants(P + "SourceColumn").Select(c => (string)c.Attribute("Unit")));
			var ideogram = Saved(package, "portfolio/Dashboard.xml").Root.Elements().Single();
			// IsGreen true gives Color 1, and IsArrowUp false gives Variation 0.
			Assert.Equal(("1", "0"), ((string)ideogram.Attribute("Color"), (string)ideogram.Attribute("Variation")));
		}

		[Fact]
		public void ColumnForecastsFollowTheRegressionVariables()
		{
			var hub = SavedHub(Apply("8.2.1.58", Package(Hub(
				@"<RegressionRoot c:id='5'><RegressionSelectedVariable Column='a'/><RegressionSelectedVariable Column='b'/><RegressionReferenceYear><ColumnForecast IndependentColumn='b'/><ColumnForecast IndependentColumn='x'/></RegressionReferenceYear></RegressionRoot>
				<RegressionRoot c:id='6'><RegressionSelectedVariable Column='a'/><RegressionSelectedVariable Column='b'/><RegressionReferenceYear><ColumnForecast IndependentColumn='x'/></RegressionReferenceYear></RegressionRoot>
				<Forecast Regression='5'><ColumnForecast IndependentColumn='y'/><ColumnForecast IndependentColumn='b'/></Forecast>"))));

			// Each ColumnForecast takes the selected variable at its own position in its
			// regression: reference years take it directly, and the Forecast finds its regression
			// by matching Regression='5' to c:id 5. So root 5 [b, x] gives [a, b], root 6 [x]
			// gives [a], and the forecast [y, b] gives [a, b], keeping the number of forecasts.
			Assert.Equal(new[] { "a", "b", "a", "a", "b" }, hub.Descendants(P + "ColumnForecast").Select(c => (string)c.Attribute("IndependentColumn")));
		}

		[Fact]
		public void HeatingAndCoolingCasesTakeTheSystemTypeAndHeatingGetsAnAdvancedMethod()
		{
			var package = Apply("8.2.1.100", Package(Doc("facility/Energy.xml", EnergyNs,
				"<HeatingSystem Type='3'><ClimateControlSystemCase Fuel='Gas' CategoryId='2'/><ClimateControlSystemCase/></HeatingSystem><HeatingSystem Type='4'/><CoolingSystem Type='2'><CoolingSystemCase/></CoolingSystem>")));

			var energy = Saved(package, "facility/Energy.xml");
			// Each case takes its system's Type: both heating cases get 3 and the cooling case
			// gets 2.
			Assert.Equal(new[] { "3", "3" }, energy.Descendants(E + "ClimateControlSystemCase").Select(c => (string)c.Attribute("Type")));
			Assert.Equal("2", (string)energy.Descendants(E + "CoolingSystemCase").Single().Attribute("Type"));
			var heatings = energy.Descendants(E + "HeatingSystem").ToList();
			Assert.Equal(new[] { "1", "1" }, heatings.Select(h => (string)h.Attribute("SelectedMethod")));
			// For each heating system, this collects the HeatingSystemCase of every list under
			// Method2's AdvancedClimateControlSystem.
			var cases = heatings.Select(h => h.Element(E + "HeatingSystem.Method2").Element(E + "AdvancedClimateControlSystem").Elements().Select(items => items.Element(C + "XList").Element(C + "XEntry").Element(E + "HeatingSystemCase")).ToList()).ToList();
			// The first heating system's cases copy Fuel, Type and CategoryId, written as
			// CategoryID. The second, which had no cases, gets cases with a kilowatt capacity
			// unit.
			Assert.All(cases[0], c => Assert.Equal(("Gas", "3", "2"), ((string)c.Attribute("Fuel"), (string)c.Attribute("Type"), (string)c.Attribute("CategoryID"))));
			Assert.All(cases[1], c => Assert.Equal("Power.Kilowatt", (string)c.Attribute("CapacityUnit")));
		}

		[Fact]
		public void APackageWithoutTheElementsTheMilestonesLookForIsLeftAsItWas()
		{
			// These are local names the milestones look for, but in a foreign namespace.
			const string other = "<Model xmlns='urn:other'><PerformanceHub/><RegressionBaseline/></Model>";
			var package = Package(("facility/Other.xml", other), ("portfolio/Other.xml", other));

			// This runs every milestone newer than the package's version through the host's loop,
			// not one milestone alone.
			Upgrade.Program.Apply(package, new Report());

			// DeepEquals against the parsed original catches any change to elements or attributes.
			Assert.True(XNode.DeepEquals(XDocument.Parse(other), Saved(package, "facility/Other.xml")));
			Assert.True(XNode.DeepEquals(XDocument.Parse(other), Saved(package, "portfolio/Other.xml")));
		}
	}
}
