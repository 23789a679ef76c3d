// Stand-in for the maker's store library: the data tables of a package, "tables/<Id>.xml",
// each as DataTable.WriteXml writes it with its schema.
using System;
using System.Data;
using System.IO;
using ZenteLor.Packaging;

namespace ZenteLor.Store
{
	// A column's type in the store, by its name as the table index holds it; Time is the one the milestones name.
	public readonly record struct StoreDataType(string Name)
	{
		public static StoreDataType Time { get; } = new StoreDataType("Time");

		public override string ToString() => Name;
	}

	// What the host learnt while it read the package; the milestones only hand it on.
	public class DeserializationOutcome
	{
	}

	public class DataPackage
	{
		internal DataPackage(DataTable table) => Table = table;

		public DataTable Table { get; }
	}

	public class StoreContentManager
	{
		private readonly ProjectPackagePart package;

		public StoreContentManager(ProjectPackagePart package) => this.package = package;

		public DataPackage GetDataPackage(Guid id)
		{
			var table = new DataTable();
			table.ReadXml(new MemoryStream(package.Read(TablePath(id))));
			return new DataPackage(table);
		}

		public void OverwriteContentTable(Guid id, DataTable table)
		{
			var stream = new MemoryStream();
			table.WriteXml(stream, XmlWriteMode.WriteSchema);
			package.Write(TablePath(id), stream.ToArray());
		}

		private static string TablePath(Guid id) => $"tables/{id}.xml";
	}
}
