/*
 * Migrates a project package so that each weather table in the performance hub gains an end-time
 * source column and a duration column, and keeps the saved column layout and degree-day settings
 * in step with them. ApplyChange edits the hub's XML and the optional ui.xml supplement. It adds
 * the columns to each table, inserts them into the matching view's column lists, and attaches a
 * NasaPowerTableInput to tables flagged as NASA-filled. ApplyStoreChange works on what ApplyChange
 * adds: it fills a stored end_time column one day after each row's timestamp and sets the NASA
 * input's start time. The helper methods at the end convert the ';'-separated lists kept in
 * ui.xml.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using ZenteLor.Math;
using ZenteLor.Packaging.V8;
using ZenteLor.Store;
using ZenteLor.UserReport;

namespace ZenteLor.Packaging.Compatibility {
  /// <summary>
  /// Exported as a package project milestone carrying Version metadata, which lets the composition
  /// container find it.
  /// </summary>
  [Export(typeof(IPackageProjectMilestone))]
  [ExportMetadata("Version", "8.1.0.78")]
  public class Milestone_8_1_0_078 : IStoreMilestone, IPackageProjectMilestone {
    /// <summary>
    /// Holds the performance element names such as WeatherTable and SourceColumn, while coreNs
    /// holds the id attribute and the XList/XEntry wrappers.
    /// </summary>
    static XNamespace ns = "http://schemas.zentelor.net/dotret/v5/performance";
    static XNamespace coreNs = "http://schemas.zentelor.net/dotret/v5/core";

    public void ApplyChange(ProjectPackagePart projectPart, Report userReport) {
      (string name, byte[] contents) data = default;
      // Zero means the hub has not yet been scanned, and GetNewCid fills it on its first call.
      int maxCid = 0;
      if (!FacilityModelPackagePart.TryOpen(projectPart, out var facilityModelPart)
        || !ContentTableIndexPackagePart.TryOpen(projectPart, out var tableIndexPart))
        return; // Too old, normal open will handle the error

      XDocument uiDoc = null;
      // ui.xml is optional; without it uiDoc stays null and the layout step inside
      // UpdateWeatherTable finds no views.
      if (projectPart.TryGetSupplement("ui.xml", ref data)) {
        // Clearing the resolver stops the reader from fetching external entities or DTDs while
        // parsing.
        using (MemoryStream ms = new MemoryStream(data.contents))
        using (XmlReader xr = new XmlTextReader(ms) { XmlResolver = null })
          uiDoc = XDocument.Load(xr);
      }

      var perfHub = facilityModelPart.Document.Elements.FirstOrDefault(x => x.Name == "PerformanceHub");
      if (perfHub == null) return;
      var perfHubDoc = facilityModelPart.GetElementDocument(perfHub);
      XName coreIdAtt = coreNs + "id";
      // Hands out core ids above every existing one. The first call scans all core id attributes
      // for the maximum, and later calls only increment it. Example: existing ids 3, 7 and 12 give
      // 13, then 14.
      int GetNewCid() {
        if (maxCid == 0) {
          foreach (var element in perfHubDoc.Descendants()) {
            var idAtt = element.Attribute(coreIdAtt);
            if (idAtt != null) maxCid = System.Math.Max(maxCid, XmlConvert.ToInt32(idAtt.Value));
          }
        }
        return ++maxCid;
      }

      // For one behavioral table, appends an end_time Time column to the first
      // SourceColumnBehavior, adds a duration behavior that spans from the timestamp column to
      // that new column, then inserts both into the view keyed by uiKey.
      void UpdateWeatherTable(string uiKey, XElement behavioralTableEle) {
        var behaviorsListEle = behavioralTableEle.Element(ns + "BehavioralTable.Behaviors")?.Element(coreNs + "XList");
        var columnBehaviorEle = behaviorsListEle != null ? behaviorsListEle.Descendants(ns + "SourceColumnBehavior").FirstOrDefault() : null;
        var columnListEle = columnBehaviorEle?.Element(ns + "SourceColumnBehavior.Columns")?.Element(coreNs + "XList");
        if (columnListEle == null)
          return;

        var sourceColumn = new XElement(ns + "SourceColumn");
        var newId = Guid.NewGuid();
        sourceColumn.SetAttributeValue(coreIdAtt, GetNewCid());
        sourceColumn.SetAttributeValue("Id", newId.ToString("N"));
        sourceColumn.SetAttributeValue("Name", "{{End}}");
        sourceColumn.SetAttributeValue("CodeName", "end_time");
        sourceColumn.SetAttributeValue("Type", 1026); // Type is Time
        sourceColumn.SetAttributeValue("DecimalCount", 0);
        // Links the column to its owning behavior through that behavior's core id.
        sourceColumn.SetAttributeValue("SourceColumnBehavior", columnBehaviorEle.Attribute(coreIdAtt).Value);

        // The column stays appended even if no timestamp column is found below, in which case no
        // duration column is added.
        columnListEle.Add(new XElement(coreNs + "XEntry", sourceColumn));

        XElement beginCol = null;
        if (!Guid.TryParse(beginCol?.Attribute("Id")?.Value, out var beginId))
          beginId = default;
        // The first Timestamp (1025) column becomes the begin column, and its Id Guid is what
        // ui.xml refers to.
        foreach (var srcCol in columnBehaviorEle.Descendants(ns + "SourceColumn")) {
          if (int.TryParse(srcCol.Attribute("Type")?.Value, out var type) && type == 1025 /* Time Stamp */) {
            beginCol = srcCol;
            Guid.TryParse(beginCol.Attribute("Id")?.Value, out beginId);
            break;
          }
        }
        if (beginCol == null)
          return;

        var durationCol = new XElement(ns + "DurationColumnBehavior");
        var newDurationId = Guid.NewGuid();
        durationCol.SetAttributeValue("Name", "{{Duration}}");
        durationCol.SetAttributeValue("CodeName", "duration");
        durationCol.SetAttributeValue("Type", 69636 /* Interval */);
        durationCol.SetAttributeValue("DurationUnit", 3 /* Days */);
        durationCol.SetAttributeValue("TextualUnit", "{{Days}}");
        durationCol.SetAttributeValue("DecimalCount", 3);
        durationCol.SetAttributeValue("DecimalType", (int)FormatDecimalType.DecimalDigit);
        durationCol.SetAttributeValue("Id", newDurationId.ToString("N"));
        // BeginColumn, EndColumn and DependOn hold core ids, and ColumnDependencies joins the
        // begin and end core ids with a comma, for example "5,13".
        durationCol.SetAttributeValue("BeginColumn", beginCol.Attribute(coreIdAtt).Value);
        durationCol.SetAttributeValue("EndColumn", sourceColumn.Attribute(coreIdAtt).Value);
        durationCol.SetAttributeValue("DependOn", columnBehaviorEle.Attribute(coreIdAtt).Value);
        durationCol.SetAttributeValue("ColumnDependencies", $"{beginCol.Attribute(coreIdAtt).Value},{sourceColumn.Attribute(coreIdAtt).Value}");
        behaviorsListEle.Add(new XElement(coreNs + "XEntry", durationCol));

        try {
          // Looks for the view whose id equals uiKey. Its ColumnOrder, ColumnWidth and
          // ColumnVisibility lists are parallel, so they change only when all three have the same
          // count and the order contains the begin column.
          foreach (var view in uiDoc?.Descendants("view") ?? new XElement[0]) {
            if (view.Attribute("id")?.Value == uiKey) {
              var valuesEle = view.Element("values");
              if (valuesEle != null) {
                XElement orderEle = null, widthEle = null, visibleEle = null;
                foreach (var val in valuesEle.Elements("value")) {
                  if (val.Attribute("key")?.Value == "ColumnOrder")
                    orderEle = val;
                  if (val.Attribute("key")?.Value == "ColumnWidth")
                    widthEle = val;
                  if (val.Attribute("key")?.Value == "ColumnVisibility")
                    visibleEle = val;
                }
                var orderIds = RetrieveGuids(orderEle?.Attribute("value")?.Value);
                var widths = RetrieveInt32S(widthEle?.Attribute("value")?.Value);
                var visibilities = RetrieveInt32S(visibleEle?.Attribute("value")?.Value);
                if (orderIds.Contains(beginId)
                  && orderIds.Count == widths.Count
                  && orderIds.Count == visibilities.Count) {
                  // Example: an order of A,B,C with B as the begin column becomes
                  // A,B,end,duration,C.
                  orderIds.Insert(orderIds.IndexOf(beginId) + 1, newId);
                  orderIds.Insert(orderIds.IndexOf(beginId) + 2, newDurationId);
                  // The inserts into orderIds land after beginId, so its index does not change and
                  // the width and visibility entries go at the same positions. New columns get
                  // width 0 and visibility 1.
                  widths.Insert(orderIds.IndexOf(beginId) + 1, 0);
                  widths.Insert(orderIds.IndexOf(beginId) + 2, 0);
                  visibilities.Insert(orderIds.IndexOf(beginId) + 1, 1);
                  visibilities.Insert(orderIds.IndexOf(beginId) + 2, 1);

                  orderEle.SetAttributeValue("value", ToGuidString(orderIds));
                  widthEle.SetAttributeValue("value", ToInt32String(widths));
                  visibleEle.SetAttributeValue("value", ToInt32String(visibilities));
                  // Writes the whole document back into the same supplement, then returns, so at
                  // most one view is updated per table.
                  data.contents = Encoding.UTF8.GetBytes(uiDoc.ToString());
                  projectPart.SetSupplement(data.name, data.contents);
                  return;
                }
              }
            }
          }
        } catch (Exception)
        { }
      }

      foreach (var weatherTable in perfHubDoc?.Descendants(ns + "WeatherTable") ?? new XElement[0]) {
        var isNasa = weatherTable.Attribute("IsFilledByNasa")?.Value == "true";
        var meLayerCid = weatherTable.Attribute(coreIdAtt)?.Value;
        var meLayerCuid = weatherTable.Attribute("cuid")?.Value;
        var behaviorTable = weatherTable?.Element(ns + "WeatherTable.Table")?.Element(ns + "BehavioralTable");
        // The table's view in ui.xml is keyed by "me" followed by the table's cuid.
        if (behaviorTable != null)
          UpdateWeatherTable("me" + meLayerCuid, behaviorTable);

        if (isNasa) {
          // Owner points at the weather table's core id.
          var nasaTableInput = new XElement(ns + "NasaPowerTableInput");
          nasaTableInput.SetAttributeValue("Id", Guid.NewGuid().ToString("N"));
          nasaTableInput.SetAttributeValue("Name", "{{Code_41144}}");
          nasaTableInput.SetAttributeValue("Owner", meLayerCid);
          weatherTable.Add(new XElement(ns + "WeatherTable.SourceTableInput", nasaTableInput));
        }

        // For degree-day behaviors with MethodType 0, BeginCol and EndCol get the core ids of the
        // Timestamp and Time source columns. The scan has no break, so the last match of each type
        // wins, and 0 remains when none exists. The end_time column added above has Type 1026, so
        // it is among the Time candidates.
        foreach (var ddCol in weatherTable.Descendants(ns + "DegreeDayColumnBehavior")) {
          if (ddCol.Attribute("MethodType")?.Value == "0"/*AddCurrentDay*/) {
            int beginCol = 0, endCol = 0;
            foreach (var srcCol in weatherTable.Descendants(ns + "SourceColumn")) {
              {// Find StartCol
                if (int.TryParse(srcCol.Attribute("Type")?.Value, out var type)
                  && type == 1025 /* Time Stamp */) {
                  int.TryParse(srcCol.Attribute(coreNs + "id")?.Value, out beginCol);
                }
              }
              {// Find EndCol
                if (int.TryParse(srcCol.Attribute("Type")?.Value, out var type)
                  && type == 1026 /* Time */) {
                  int.TryParse(srcCol.Attribute(coreNs + "id")?.Value, out endCol);
                }
              }
            }
            ddCol.SetAttributeValue("BeginCol", beginCol);
            ddCol.SetAttributeValue("EndCol", endCol);
          }
        }
      }
    }

    /// <summary>
    /// Extends the stored rows of each weather table's source table with an end_time value, then
    /// sets StartTime on the table's NasaPowerTableInput. Tables without that input are skipped.
    /// </summary>
    public void ApplyStoreChange(ProjectPackagePart projectPart, StoreContentManager store, DeserializationOutcome outcome) {
      if (!FacilityModelPackagePart.TryOpen(projectPart, out var facilityModelPart)
        || !ContentTableIndexPackagePart.TryOpen(projectPart, out var tableIndexPart))
        return; // Too old, normal open will handle the error

      var perfHub = facilityModelPart.Document.Elements.FirstOrDefault(x => x.Name == "PerformanceHub");
      if (perfHub == null) return;
      var perfHubDoc = facilityModelPart.GetElementDocument(perfHub);

      foreach (var weatherTable in perfHubDoc?.Descendants(ns + "WeatherTable") ?? new XElement[0]) {
        var wtSourceTableId = weatherTable.Attribute("SourceTableId")?.Value;
        DateTime newStartReadTime = default;
        // When SourceTableId does not parse as a Guid, newStartReadTime stays default and the
        // fallback start time below is used.
        if (Guid.TryParse(wtSourceTableId, out var sourceTableId)) {
          var behaviorTable = weatherTable?.Element(ns + "WeatherTable.Table")?.Element(ns + "BehavioralTable");
          if (behaviorTable != null)
            newStartReadTime = ExtendRowsByOneDay(sourceTableId, behaviorTable);
        }

        var nasaTableInput = weatherTable.Descendants(ns + "NasaPowerTableInput").FirstOrDefault();
        if (nasaTableInput == null)
          continue;
        // With no earliest row time, the start falls back to January 1 of the year five years
        // before today's year.
        nasaTableInput.SetAttributeValue("StartTime", newStartReadTime == default ? new DateTime(DateTime.Today.AddYears(-5).Year, 1, 1) : newStartReadTime);
      }

      // Returns the earliest start time found among the stored rows, or default when the columns
      // are missing or the table has no rows.
      DateTime ExtendRowsByOneDay(Guid sourceTableId, XElement behavioralTableEle) {
        var behaviorsListEle = behavioralTableEle.Element(ns + "BehavioralTable.Behaviors")?.Element(coreNs + "XList");
        var columnBehaviorEle = behaviorsListEle != null ? behaviorsListEle.Descendants(ns + "SourceColumnBehavior").FirstOrDefault() : null;
        var columnListEle = columnBehaviorEle?.Element(ns + "SourceColumnBehavior.Columns")?.Element(coreNs + "XList");
        if (columnListEle == null)
          return default;

        // Despite its name, this holds the CodeName of the Timestamp column, which is each row's
        // start; the last such column wins.
        string endCodeName = null;
        Guid endId = default;

        foreach (var srcCol in columnBehaviorEle.Descendants(ns + "SourceColumn")) {
          if (srcCol.Attribute("CodeName")?.Value == "end_time") {
            Guid.TryParse(srcCol.Attribute("Id")?.Value, out endId);
          }
          if (int.TryParse(srcCol.Attribute("Type")?.Value, out var type) && type == 1025 /* Time Stamp */) {
            endCodeName = srcCol.Attribute("CodeName")?.Value;
          }
        }

        // Without both the end_time source column and a timestamp column, nothing is stored or
        // returned.
        if (endCodeName == null || endId == default)
          return default;

        var dataPackage = store.GetDataPackage(sourceTableId);

        // Registers the stored column under the same Id Guid as the end_time source column, so the
        // XML column and the stored column match.
        tableIndexPart.Document.DataPackages.First(p => p.Id == sourceTableId).Columns.Add(new ContentTableIndexPackagePart.TableIndexColumn() {
          Id = endId,
          Name = "end_time",
          Type = StoreDataType.Time
        });

        // Despite its name, this tracks the minimum tick count. If it still equals the MaxValue
        // sentinel afterwards, the table had no rows.
        var latestTime = DateTime.MaxValue.Ticks;
        dataPackage.Table.Columns.Add("end_time", typeof(DateTime));
        var endColNdx = dataPackage.Table.Columns.IndexOf("end_time");
        var startColNdx = dataPackage.Table.Columns.IndexOf(endCodeName);
        foreach (DataRow row in dataPackage.Table.Rows) {
          var time = (DateTime)row[startColNdx];
          latestTime = System.Math.Min(time.Ticks, latestTime);
          // Example: a row stamped 08:00 on one day gets an end of 08:00 on the next day.
          row[endColNdx] = time.AddDays(1);
        }
        store.OverwriteContentTable(sourceTableId, dataPackage.Table);
        return (latestTime == DateTime.MaxValue.Ticks)
          ? default
          : new DateTime(latestTime);
      }
    }

    /// <summary>
    /// Splits a ';'-separated list into Guids. Empty or blank input, or any entry that fails to
    /// parse, yields an empty list, which then fails the caller's Contains and count checks.
    /// </summary>
    public List<Guid> RetrieveGuids(string value) {
      if (string.IsNullOrWhiteSpace(value)) return new List<Guid>();
      var ids = value.Split(new char[] { ';' });
      try {
        return ids.Select(s => Guid.Parse(s)).ToList();
      } catch (Exception) {
        return new List<Guid>();
      }
    }

    /// <summary>
    /// Parses a ';'-separated list of integers with XmlConvert. Blank input or any bad entry yields
    /// an empty list.
    /// </summary>
    public List<int> RetrieveInt32S(string value) {
      if (string.IsNullOrWhiteSpace(value)) return new List<int>();

      var ids = value.Split(new char[] { ';' });
      try {
        return ids.Select(s => XmlConvert.ToInt32(s)).ToList();
      } catch (Exception) {
        return new List<int>();
      }
    }

    /// <summary>
    /// Builds a ';'-separated string of the values and trims the trailing separator. A null or
    /// empty list gives null.
    /// </summary>
    public string ToInt32String(IReadOnlyList<int> value) {
      if (value == null || value.Count == 0) return null;

      StringBuilder toString = new();
      value.Execute(id => toString.Append(XmlConvert.ToString(id) + ";"));
      return toString.ToString().TrimEnd(';');
    }

    /// <summary>
    /// Writes each Guid in "N" format, matching how the new column ids are written, separated by
    /// ';'. A null or empty list gives null.
    /// </summary>
    public string ToGuidString(IReadOnlyList<Guid> value) {
      if (value == null || value.Count == 0) return null;

      StringBuilder toString = new();
      value.Execute(id => toString.Append($"{id:N};"));
      return toString.ToString().TrimEnd(';');
    }
  }
}
