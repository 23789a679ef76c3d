// Stand-in for the maker's packaging library: the content table index, "tables/index.xml" in the package:
// <ContentTableIndex><DataPackage Id="…" IsTemporary="false"><Column Id="…" Name="…" Type="Time"/></DataPackage></ContentTableIndex>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using ZenteLor.Store;

namespace ZenteLor.Packaging.V8
{
	public class ContentTableIndexPackagePart
	{
		private ContentTableIndexPackagePart(IndexDocument document) => Document = document;

		public IndexDocument Document { get; }

		public static bool TryOpen(ProjectPackagePart package, out ContentTableIndexPackagePart part)
		{
			var document = package.Load("tables/index.xml", Read, Write);
			part = document is null ? null : new ContentTableIndexPackagePart(document);
			return part != null;
		}

		private static IndexDocument Read(byte[] contents) => new IndexDocument
		{
			DataPackages = XDocument.Load(new MemoryStream(contents)).Root.Elements("DataPackage").Select(p => new DataPackageEntry
			{
				Id = Guid.Parse(p.Attribute("Id").Value),
				IsTemporary = (bool?)p.Attribute("IsTemporary") ?? false,
				Columns = p.Elements("Column").Select(c => new TableIndexColumn
				{
					Id = Guid.Parse(c.Attribute("Id").Value),
					Name = c.Attribute("Name").Value,
					Type = new StoreDataType(c.Attribute("Type").Value),
				}).ToList(),
			}).ToList(),
		};

		private static byte[] Write(IndexDocument document)
		{
			var stream = new MemoryStream();
			new XDocument(new XElement("ContentTableIndex", document.DataPackages.Select(p => new XElement("DataPackage",
				new XAttribute("Id", p.Id),
				new XAttribute("IsTemporary", p.IsTemporary),
				p.Columns.Select(c => new XElement("Column", new XAttribute("Id", c.Id), new XAttribute("Name", c.Name), new XAttribute("Type", c.Type))))))).Save(stream);
			return stream.ToArray();
		}

		public class IndexDocument
		{
			public List<DataPackageEntry> DataPackages { get; set; }
		}

		public class DataPackageEntry
		{
			public Guid Id { get; set; }
			public bool IsTemporary { get; set; }
			public List<TableIndexColumn> Columns { get; set; }
		}

		public class TableIndexColumn
		{
			public Guid Id { get; set; }
			public string Name { get; set; }
			public StoreDataType Type { get; set; }
		}
	}
}
