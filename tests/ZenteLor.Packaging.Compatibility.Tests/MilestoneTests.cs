using System.Linq;
using Xunit;
using static ZenteLor.Packaging.Compatibility.Tests.Packages;

namespace ZenteLor.Packaging.Compatibility.Tests
{
	public class MilestoneTests
	{
		[Fact]
		public void DurationColumnBehaviorGetsDaysAsItsUnit()
		{
			var package = Apply("8.1.0.22", Package(Hub("<DurationColumnBehavior/>")));

			Assert.Equal("3", Saved(package, "facility/PerformanceHub.xml").Descendants(P + "DurationColumnBehavior").Single().Attribute("DurationUnit").Value);
		}
	}
}
