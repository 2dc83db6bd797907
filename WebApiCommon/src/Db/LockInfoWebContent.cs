/*
 * Describes what to lock: the whole db, chosen tables with all or listed records, and value lists
 * by id.
 */
namespace WebApiCommon.Db
{
    public class LockInfoWebContent
    {
        public bool IsDbAll { get; set; }

        public TableLockInfoWebContent[] Tables { get; set; }

        public int[] ValueLists { get; set; }
    }

    public class TableLockInfoWebContent
    {
        public int Table { get; set; }

        public bool IsTableAll { get; set; }

        public int[] Records { get; set; }
    }
}
