/*
 * Restructures the facility model in two steps. Under the first UserDefinedEnergyModel, the first
 * child's first node is wrapped in an XList/XEntry container. In the performance hub,
 * NonRoutineAdjustmentLine elements are renamed to AdjustmentLine. Each NonRoutineAdjustment gains
 * twelve monthly adjustment lines and an empty monthly period span. A missing Energy section skips
 * only the first step; a missing hub stops the method after it.
 */
using System.ComponentModel.Composition;
using System.Linq;
using System.Xml.Linq;

using ZenteLor.UserReport;

namespace ZenteLor.Packaging.Compatibility
{
	[Export(typeof(IPackageProjectMilestone))]
	[ExportMetadata("Version", "8.1.0.16")]
	public class Milestone_8_1_0_016 : IPackageProjectMilestone
	{
		public void ApplyChange(ProjectPackagePart projectPart, UserReport.Report userReport)
		{
			if (!FacilityModelPackagePart.TryOpen(projectPart, out var part))
			{
				return;
			}

			var coreNs = (XNamespace)"http://schemas.zentelor.net/dotret/v5/core";

			// Create XList container for child list
			var energyElement = part.Document.Elements.FirstOrDefault(x => x.Name == "Energy");
			// GetElementDocument is only called when Energy exists; otherwise null flows through
			// and the wrapping is skipped.
			var energyDoc = energyElement is null ? null : part.GetElementDocument(energyElement);
			XName energyModelName = (XNamespace)"http://schemas.zentelor.net/dotret/v5/energyModel" + "UserDefinedEnergyModel";
			// Takes the first child node of the first UserDefinedEnergyModel in document order;
			// the cast throws if that node is not an element, for example text.
			var energyModelSourceList = (XElement)energyDoc?.Descendants(energyModelName).Nodes().FirstOrDefault();

			if (energyModelSourceList != null)
			{
				var xList = new XElement(coreNs + "XList");
				xList.Add(new XAttribute("seed", ""));
				// absCount 1 matches the single XEntry added below.
				xList.Add(new XAttribute("absCount", 1));
				var xEntry = new XElement(coreNs + "XEntry");
				xEntry.Add(new XAttribute("key", ""));
				xList.Add(xEntry);
				// FirstNode still has a parent, so Add stores a copy; RemoveNodes then clears the
				// originals, leaving only that first child, now inside XList/XEntry, and dropping
				// any later children.
				xEntry.Add(energyModelSourceList.FirstNode);
				energyModelSourceList.RemoveNodes();
				energyModelSourceList.AddFirst(xList);
			}

			// This will fix nonroutine adjusment structure for 
			// backward compatibility
			var hubElement = part.Document.Elements.FirstOrDefault(x => x.Name == "PerformanceHub");
			if (hubElement is null) return;

			var performanceNs = (XNamespace)"http://schemas.zentelor.net/dotret/v5/performance";

			var hubDoc = part.GetElementDocument(hubElement);
			hubDoc?.Descendants(performanceNs + "NonRoutineAdjustmentLine")?.Execute(UpdateAdjustmentLines);
			hubDoc?.Descendants(performanceNs + "NonRoutineAdjustment")?.Execute(nonRoutineAdjustment => {
				AddMonthlyAdjustmentData(nonRoutineAdjustment);
			});

			void AddMonthlyAdjustmentData(XElement routineElement)
			{
				// add monthly adjustment lines
				var monthlyLines = new XElement(performanceNs + "NonRoutineAdjustment.MonthlyAdjustmentLines");
				var monthlyXList = new XElement(coreNs + "XList");
				// absCount 12 equals the entries the loop adds, one MonthlyAdjustmentLine per
				// month from 1 to 12.
				monthlyXList.SetAttributeValue("absCount", 12);

				for (int month = 1; month <= 12 ; month++)
				{
					var monthlyXEntry = new XElement(coreNs + "XEntry");
					var line = new XElement(coreNs + "MonthlyAdjustmentLine");
					line.SetAttributeValue("Month", month);
					monthlyXEntry.Add(line);
					monthlyXList.Add(monthlyXEntry);
				}

				monthlyLines.Add(monthlyXList);
				// Appended as the last child, after the adjustment's existing content.
				routineElement.Add(monthlyLines);
				// add empty monthly timespan
				var monthlyTimespan = new XElement(performanceNs + "NonRoutineAdjustment.MonthlyPeriodSpanSettings");
				var periodSpanSettings = new XElement(performanceNs + "PeriodSpanSettings");
				periodSpanSettings.SetAttributeValue("HasBeginDate", false);
				periodSpanSettings.SetAttributeValue("HasEndDate", false);
				// Both flags are false with bounds at DateTime min and max, the same open span the
				// baselines receive.
				periodSpanSettings.SetAttributeValue("BeginDate", System.DateTime.MinValue);
				periodSpanSettings.SetAttributeValue("EndDate", System.DateTime.MaxValue);
				monthlyTimespan.Add(periodSpanSettings);
				routineElement.Add(monthlyTimespan);
			}
		}

		/// <summary>
		/// Keeps the namespace, so performance:NonRoutineAdjustmentLine becomes
		/// performance:AdjustmentLine.
		/// </summary>
		void UpdateAdjustmentLines( XElement obj)
		{
			obj.Name = obj.Name.Namespace + "AdjustmentLine";
		}
	}
}
