/*
 * Defines the metadata a history entry is stamped from, and converts its numeric user into the
 * SpaceUserId that DbHistoryCreator.SetFromMetadata reads.
 */
using WebApiCommon.ShareSpace.UserControl;
using WebApiCommon.License;

namespace DataStructure.History
{
	public interface IDbHistoryMetadata
	{
		long AccessorGuid { get; }
		long AccessorGeneration { get; }

		int User { get; }

		TerminalNameInfo TerminalName { get; }

		long UtcTicks { get; }
	}

	public static class DbHistoryMetadataExtensions
	{
		public static SpaceUserId GetUserId(this IDbHistoryMetadata meta)
		{
			return SpaceUserId.Get(meta.User);
		}
	}
}
