// Does the host's part: opens an older package, composes the compatibility milestones through MEF,
// applies those newer than the package's version in order, and saves the package at the last one's version.
// Usage: dotnet run --project examples/Upgrade -- old.zip new.zip
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using ZenteLor.Packaging;
using ZenteLor.Packaging.Compatibility;
using ZenteLor.Store;
using ZenteLor.UserReport;

namespace Upgrade
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			if (args.Length != 2)
			{
				Console.Error.WriteLine("usage: Upgrade old.zip new.zip");
				return 2;
			}

			ProjectPackagePart package;
			using (var input = File.OpenRead(args[0])) package = ProjectPackagePart.Open(input);
			var report = new Report();
			foreach (var version in Apply(package, report)) Console.WriteLine($"applied {version}");
			foreach (var (message, category) in report.Warnings) Console.WriteLine($"warning: {category}: {message}");
			using (var output = File.Create(args[1])) package.Save(output);
			return 0;
		}

		// The milestones in version order, composed from the compatibility assembly as a host loads its plug-ins.
		public static IReadOnlyList<(Version version, IPackageProjectMilestone milestone)> Milestones()
		{
			var container = new CompositionContainer(new DirectoryCatalog(AppContext.BaseDirectory, "ZenteLor.Packaging.Compatibility.dll"));
			return container.GetExports<IPackageProjectMilestone, IDictionary<string, object>>()
				.Select(e => (version: Version.Parse((string)e.Metadata["Version"]), milestone: e.Value))
				.OrderBy(m => m.version)
				.ToList();
		}

		// Applies the milestones newer than the package's version, and returns their versions.
		public static IReadOnlyList<Version> Apply(ProjectPackagePart package, Report report)
		{
			var milestones = Milestones().Where(m => m.version > package.Version).ToList();
			foreach (var (version, milestone) in milestones)
			{
				milestone.ApplyChange(package, report);
				if (milestone is IStoreMilestone storeMilestone)
				{
					storeMilestone.ApplyStoreChange(package, new StoreContentManager(package), new DeserializationOutcome());
				}
				package.Version = version;
			}
			return milestones.Select(m => m.version).ToList();
		}
	}
}
