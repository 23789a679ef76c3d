using System;
using System.Linq;
using Xunit;
using ZenteLor.UserReport;
using static ZenteLor.Packaging.Compatibility.Tests.Packages;

namespace ZenteLor.Packaging.Compatibility.Tests
{
	public class UpgradeTests
	{
		[Fact]
		public void OnlyTheMilestonesNewerThanThePackageAreAppliedInOrder()
		{
			var package = Package(Hub("<RegressionBaseline/>"));
			package.Version = new Version("8.2.1.7");

			var applied = Upgrade.Program.Apply(package, new Report());

			Assert.Equal(new[] { "8.2.1.19", "8.2.1.37", "8.2.1.42", "8.2.1.58", "8.2.1.100" }, applied.Select(v => v.ToString()));
			// The package ends at the last applied milestone.
			Assert.Equal(new Version("8.2.1.100"), package.Version);
			Assert.Null(Saved(package, "facility/PerformanceHub.xml").Root.Element(P + "RegressionBaseline").Attribute("IsNotWeighted"));
		}
	}
}
