// Stand-in for the maker's packaging library: a project model, one XML document per element
// under the model's folder of the package.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace ZenteLor.Packaging
{
	public abstract class ProjectModelPackagePart
	{
		private readonly ProjectPackagePart package;
		private readonly string folder;

		protected ProjectModelPackagePart(ProjectPackagePart package, string folder)
		{
			this.package = package;
			this.folder = folder;
			Document = new ModelDocument(package.EntriesUnder(folder)
				.Where(p => p.EndsWith(".xml"))
				.Select(p => new Element(p.Substring(folder.Length, p.Length - folder.Length - ".xml".Length)))
				.ToList());
		}

		public ModelDocument Document { get; }

		// The element's document; the package's save writes it back where it has changed.
		public XDocument GetElementDocument(Element element)
		{
			var path = folder + element.Name + ".xml";
			var original = package.Read(path);
			return package.Load(path,
				contents => XDocument.Load(new MemoryStream(contents)),
				document =>
				{
					if (XNode.DeepEquals(document, XDocument.Load(new MemoryStream(original)))) return original;
					var stream = new MemoryStream();
					document.Save(stream);
					return stream.ToArray();
				});
		}

		// A model is there when the package holds an entry under its folder.
		protected static bool TryOpen<T>(ProjectPackagePart package, string folder, System.Func<T> create, out T part) where T : ProjectModelPackagePart
		{
			part = package.EntriesUnder(folder).Any() ? create() : null;
			return part != null;
		}

		public class ModelDocument
		{
			internal ModelDocument(IReadOnlyList<Element> elements) => Elements = elements;

			public IReadOnlyList<Element> Elements { get; }
		}

		public class Element
		{
			internal Element(string name) => Name = name;

			public string Name { get; }
		}
	}

	public class FacilityModelPackagePart : ProjectModelPackagePart
	{
		private const string Folder = "facility/";

		private FacilityModelPackagePart(ProjectPackagePart package) : base(package, Folder) { }

		public static bool TryOpen(ProjectPackagePart package, out FacilityModelPackagePart part) => TryOpen(package, Folder, () => new FacilityModelPackagePart(package), out part);
	}

	public class PortfolioModelPackagePart : ProjectModelPackagePart
	{
		private const string Folder = "portfolio/";

		private PortfolioModelPackagePart(ProjectPackagePart package) : base(package, Folder) { }

		public static bool TryOpen(ProjectPackagePart package, out PortfolioModelPackagePart part) => TryOpen(package, Folder, () => new PortfolioModelPackagePart(package), out part);
	}
}
