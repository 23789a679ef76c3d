/*
 * Extends the facility model's performance hub document. Each RegressionDailyBaseline and
 * RegressionBaseline gets an open-ended user-defined period span and an empty non-routine
 * adjustment list. Each WeatherTable marked as filled by NASA gets a NasaPowerTableInput source
 * whose Owner is the table's core id. Nothing changes if the facility part, the PerformanceHub
 * element or its document is missing.
 */
using System.ComponentModel.Composition;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

using ZenteLor.UserReport;

namespace ZenteLor.Packaging.Compatibility
{
	[Export(typeof(IPackageProjectMilestone))]
	[ExportMetadata("Version", "8.1.0.0")]
	public class Milestone_8_1_0_000 : IPackageProjectMilestone
	{
		public void ApplyChange(ProjectPackagePart projectPart, UserReport.Report userReport)
		{
			// Update Baselines elements (RETWB-84)
			if (FacilityModelPackagePart.TryOpen(projectPart, out var part))
			{
				var hubElement = part.Document.Elements.FirstOrDefault(x => x.Name == "PerformanceHub");
				if (hubElement is null) return;

				var performanceNs = (XNamespace)"http://schemas.zentelor.net/dotret/v5/performance";
				var coreNs = (XNamespace)"http://schemas.zentelor.net/dotret/v5/core";

				var hubDoc = part.GetElementDocument(hubElement);
				// Children are appended after existing content; absCount matches the number of
				// XEntry children, here zero, as with the lists built in other milestones.
				hubDoc?.Descendants(performanceNs + "RegressionDailyBaseline")?.Execute(baseline => {
					baseline.Add(new XElement(performanceNs + "RegressionDailyBaseline.UserDefinedEquationPeriodSpan", new XElement(performanceNs + "PeriodSpanSettings", 
						new XAttribute("HasBeginDate", false),
						new XAttribute("HasEndDate", false),
						new XAttribute("BeginDate", System.DateTime.MinValue),
						new XAttribute("EndDate", System.DateTime.MaxValue))));
					baseline.Add(new XElement(performanceNs + "RegressionDailyBaseline.NonRoutineAdjustment", new XElement(performanceNs + "NonRoutineAdjustment",
						new XElement(performanceNs + "NonRoutineAdjustment.AdjustmentLines", new XElement(coreNs + "XList", new XAttribute("absCount", 0))))));

				});
				// Same structure as the daily baseline, with property element names prefixed by
				// RegressionBaseline instead.
				hubDoc?.Descendants(performanceNs + "RegressionBaseline")?.Execute(baseline => {
					baseline.Add(new XElement(performanceNs + "RegressionBaseline.UserDefinedEquationPeriodSpan", new XElement(performanceNs + "PeriodSpanSettings", 
						new XAttribute("HasBeginDate", false),
						new XAttribute("HasEndDate", false),
						new XAttribute("BeginDate", System.DateTime.MinValue),
						new XAttribute("EndDate", System.DateTime.MaxValue))));
					baseline.Add(new XElement(performanceNs + "RegressionBaseline.NonRoutineAdjustment", new XElement(performanceNs + "NonRoutineAdjustment",
						new XElement(performanceNs + "NonRoutineAdjustment.AdjustmentLines", new XElement(coreNs + "XList", new XAttribute("absCount", 0))))));
				});

				hubDoc?.Descendants(performanceNs + "WeatherTable")?.Execute(weatherEle =>
				{
					// Matches "true" case-insensitively; a missing attribute yields null, and ??
					// false skips the table.
					if (weatherEle.Attribute("IsFilledByNasa")?.Value.Equals("true", System.StringComparison.CurrentCultureIgnoreCase) ?? false)
					{
						// This fallback is used only when the table has no core id; it then
						// becomes both the table's new id and the NASA input's owner.
						int oldId = 4000000;
						// Do not use attribute helper - error when null
						var idAttribute = weatherEle.Attribute(coreNs + "id");
						if (idAttribute == null)
						{
							// We are setting the id, because prior to adding NASA, we did not keep it.
							weatherEle.SetAttributeValue(coreNs + "id", oldId);
						}
						else
						{
							// XmlConvert.ToInt32 throws on a non-integer id, which aborts the
							// whole upgrade.
							oldId = XmlConvert.ToInt32(idAttribute.Value);
						}
						var nasaElement = new XElement(performanceNs + "NasaPowerTableInput");
						// A fresh GUID each run, in hyphenated "D" form.
						nasaElement.SetAttributeValue("Id", System.Guid.NewGuid().ToString("D"));
						nasaElement.SetAttributeValue("Name", "{{Code_41144}}");
						nasaElement.SetAttributeValue("ImportMode", "1");
						nasaElement.SetAttributeValue("HasCoreChanged", "false");
						nasaElement.SetAttributeValue("Owner", oldId);
						nasaElement.SetAttributeValue("LastApiMajorVersion", 1);
						// The end date is today, written without a time zone; StartTime below is
						// January 1 of the year five years before the current year, so a year Y
						// gives January 1 of Y-5.
						nasaElement.SetAttributeValue("UserDefinedEndDate", XmlConvert.ToString(System.DateTime.Today, XmlDateTimeSerializationMode.Unspecified));
						// NASA data ends around new year 4 years ago. Defaulting to 5 years ago for now.
						nasaElement.SetAttributeValue("StartTime", XmlConvert.ToString(new System.DateTime(System.DateTime.Today.Year-5, 1, 1), XmlDateTimeSerializationMode.Unspecified));

						// The input is attached through the WeatherTable.SourceTableInput property
						// element, after the table's existing children.
						weatherEle.Add(new XElement(performanceNs + "WeatherTable.SourceTableInput", nasaElement));
					}
				});
			}
		}
	}
}
