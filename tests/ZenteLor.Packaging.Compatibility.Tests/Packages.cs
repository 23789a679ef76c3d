using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using ZenteLor.Packaging;
using ZenteLor.Packaging.Compatibility;
using ZenteLor.UserReport;

namespace ZenteLor.Packaging.Compatibility.Tests
{
	// Builds packages as the host reads them, and takes a milestone as the host composes it.
	public static class Packages
	{
		public const string Perf = "http://schemas.zentelor.net/dotret/v5/performance";
		public const string Core = "http://schemas.zentelor.net/dotret/v5/core";
		public static readonly XNamespace P = Perf, C = Core;

		public static IPackageProjectMilestone Milestone(string version) =>
			Upgrade.Program.Milestones().Single(m => m.version == Version.Parse(version)).milestone;

		public static ProjectPackagePart Package(params (string path, string text)[] entries)
		{
			var stream = new MemoryStream();
			// The archive must be disposed to finish writing the zip; leaving the stream open
			// keeps it usable after that.
			using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
			{
				foreach (var (path, text) in entries.Prepend(("version", "8.0.0.0")))
				{
					using var writer = new StreamWriter(zip.CreateEntry(path).Open());
					writer.Write(text);
				}
			}
			// Rewound so the package reads the zip from its start.
			stream.Position = 0;
			return ProjectPackagePart.Open(stream);
		}

		// A model element's document, its root in that namespace, "c" the core namespace.
		public static (string, string) Doc(string path, string ns, string inner, string root = "Model") =>
			(path, $"<{root} xmlns='{ns}' xmlns:c='{Core}'>{inner}</{root}>");

		public static (string, string) Hub(string inner) => Doc("facility/PerformanceHub.xml", Perf, inner, "PerformanceHub");

		public static ProjectPackagePart Apply(string version, ProjectPackagePart package, Report report = null)
		{
			// Without a caller's report, a new one is used, and anything added to it is lost.
			Milestone(version).ApplyChange(package, report ?? new Report());
			return package;
		}

		public static XDocument SavedHub(ProjectPackagePart package) => Saved(package, "facility/PerformanceHub.xml");

		// An entry of the package as its save writes it.
		public static XDocument Saved(ProjectPackagePart package, string path)
		{
			var stream = new MemoryStream();
			package.Save(stream);
			using var zip = new ZipArchive(stream, ZipArchiveMode.Read);
			return XDocument.Load(zip.GetEntry(path).Open());
		}
	}
}
