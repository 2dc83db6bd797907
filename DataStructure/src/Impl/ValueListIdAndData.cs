/*
 * Pairs an optional value list id with optional value list data.
 */
namespace DataStructure.Impl
{
	internal class ValueListIdAndData
	{
		public ValueListId? Id { get; set; }
		public ValueListData? Data { get; set; }
	}
}
