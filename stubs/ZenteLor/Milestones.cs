// Stand-in for the maker's packaging library: what the host calls on each compatibility milestone.
using System.Collections.Generic;
using ZenteLor.Store;
using ZenteLor.UserReport;

namespace ZenteLor.Packaging.Compatibility
{
	public interface IPackageProjectMilestone
	{
		void ApplyChange(ProjectPackagePart projectPart, Report userReport);
	}

	// A milestone that also changes the package's data tables, called right after its ApplyChange.
	public interface IStoreMilestone
	{
		void ApplyStoreChange(ProjectPackagePart projectPart, StoreContentManager store, DeserializationOutcome outcome);
	}
}

namespace ZenteLor
{
	public static class EnumerableExtensions
	{
		public static void Execute<T>(this IEnumerable<T> source, System.Action<T> action)
		{
			foreach (var item in source) action(item);
		}
	}
}
