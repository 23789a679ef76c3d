// Stand-in for the maker's packaging library: a project package as a zip file.
// Entries: "version", "facility/<Name>.xml", "portfolio/<Name>.xml", "tables/index.xml",
// "tables/<Id>.xml" and "supplements/<name>". Parts opened on a package stay live until it is saved.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace ZenteLor.Packaging
{
	public class ProjectPackagePart
	{
		private readonly SortedDictionary<string, byte[]> entries = new SortedDictionary<string, byte[]>(StringComparer.Ordinal);
		private readonly Dictionary<string, (object value, Func<byte[]> write)> live = new Dictionary<string, (object value, Func<byte[]> write)>();

		public static ProjectPackagePart Open(Stream stream)
		{
			var package = new ProjectPackagePart();
			using (var zip = new ZipArchive(stream, ZipArchiveMode.Read, true))
			{
				foreach (var entry in zip.Entries.Where(e => e.Name.Length > 0))
				{
					using var contents = new MemoryStream();
					using (var entryStream = entry.Open()) entryStream.CopyTo(contents);
					package.entries[entry.FullName] = contents.ToArray();
				}
			}
			return package;
		}

		public Version Version
		{
			get => Version.Parse(Encoding.UTF8.GetString(entries["version"]).Trim());
			set => entries["version"] = Encoding.UTF8.GetBytes(value.ToString());
		}

		public bool TryGetSupplement(string name, ref (string name, byte[] contents) supplement)
		{
			if (!entries.TryGetValue("supplements/" + name, out var contents)) return false;
			supplement = (name, contents);
			return true;
		}

		public void SetSupplement(string name, byte[] contents) => entries["supplements/" + name] = contents;

		public void Save(Stream stream)
		{
			foreach (var (path, item) in live) entries[path] = item.write();
			using var zip = new ZipArchive(stream, ZipArchiveMode.Create, true);
			foreach (var (path, contents) in entries)
			{
				using var entryStream = zip.CreateEntry(path).Open();
				entryStream.Write(contents);
			}
		}

		internal IEnumerable<string> EntriesUnder(string folder) => entries.Keys.Where(k => k.StartsWith(folder, StringComparison.Ordinal));

		internal byte[] Read(string path) => entries.TryGetValue(path, out var contents) ? contents : null;

		internal void Write(string path, byte[] contents) => entries[path] = contents;

		// The live object of an entry: read once, then shared by every caller and written back by Save.
		internal T Load<T>(string path, Func<byte[], T> read, Func<T, byte[]> write) where T : class
		{
			if (live.TryGetValue(path, out var item)) return (T)item.value;
			if (Read(path) is not { } contents) return null;
			var value = read(contents);
			live[path] = (value, () => write(value));
			return value;
		}
	}
}
