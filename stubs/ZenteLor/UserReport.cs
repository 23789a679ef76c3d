// Stand-in for the maker's report library: what an upgrade tells the user.
using System.Collections.Generic;

namespace ZenteLor.UserReport
{
	public class Report
	{
		private readonly List<(string message, string category)> warnings = new List<(string message, string category)>();

		public IReadOnlyList<(string message, string category)> Warnings => warnings;

		public void AddWarning(string message, string category) => warnings.Add((message, category));
	}
}
