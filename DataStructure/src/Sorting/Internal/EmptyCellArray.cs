/*
 * Sort key for a missing field: stores nothing and treats all records as equal.
 */
namespace DataStructure.Sorting.Internal
{
    internal class EmptyCellArray : CellArray
    {
        public EmptyCellArray()
            : base(null)
        {
        }

        public override void SetCell(int index, IRecord record)
        {
        }

        public override int Compare(int index1, int index2)
        {
            return 0;
        }
    }
}
