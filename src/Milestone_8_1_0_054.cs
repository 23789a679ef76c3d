using System.ComponentModel.Composition;
using System.Linq;
using System.Xml.Linq;

namespace ZenteLor.Packaging.Compatibility
{
    [Export(typeof(IPackageProjectMilestone))]
    [ExportMetadata("Version", "8.1.0.54")]
    public class Milestone_8_1_0_054 : IPackageProjectMilestone
    {
        public void ApplyChange(
            ProjectPackagePart projectPart,
            UserReport.Report userReport)
        {
            // Projects without a facility model part, a PerformanceHub element or its document are
            // left unchanged.
            if (FacilityModelPackagePart.TryOpen(projectPart, out var facilityPart))
            {
                // Get ZenteLor Performance Hub
                var performanceElement = facilityPart.Document.Elements.FirstOrDefault(
                    x => x.Name == "PerformanceHub")
                    ; if (performanceElement is null) { return; }
                // Update ZenteLor Performance XML element
                var ns = XNamespace.Get(@"http://schemas.zentelor.net/dotret/v5/performance");
                var coreNs = XNamespace.Get(@"http://schemas.zentelor.net/dotret/v5/core");

                var document = facilityPart.GetElementDocument(performanceElement)
                    ; if (document is null) { return; }

                // Update bar and pie graph elements to use the new date time unit enum.
                document.Descendants(ns + "BarAndPieGraph").Execute(element =>
                {
                    // A missing attribute or a non-integer value fails the parse, so that element
                    // keeps its attribute as is.
                    if (int.TryParse(element.Attribute("DurationType")?.Value, out var dateTimeUnit))
                    {
                        // For example, DurationType="1" is rewritten as DurationType="4".
                        element.SetAttributeValue("DurationType", ToDateTimeUnit(dateTimeUnit));
                    }
                });

                 // Update time series analysis elements to use the new date time unit enum.
                document.Descendants(ns + "TimeSeriesAnalysis").Execute(element =>
                {
                    if (int.TryParse(element.Attribute("DurationType")?.Value, out var dateTimeUnit))
                    {
                        element.SetAttributeValue("DurationType", ToDateTimeUnit(dateTimeUnit));
                    }
                });
            }
        }

        // Updating old duration enum to new date time unit enum.
        // Old enum: 0 (CalendarDay) to 5
        //           1 (CalendarMonth) to 4
        //           2 (CalendarYear) to 6
        int ToDateTimeUnit(int value)
        {
            switch (value)
            {
                case 0: return 5;
                case 1: return 4;
                case 2: return 6;
                // Values other than 0, 1 and 2 pass through unchanged, e.g. 3 stays 3.
                default: return value;
            }
        }
    }
}
