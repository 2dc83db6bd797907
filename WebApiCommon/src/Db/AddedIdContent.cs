/*
 * Collects ids of added tables, records and value lists, growing each array by one per add and
 * reading ids back by position.
 */
namespace WebApiCommon.Db
{
    public class AddedIdContent
    {
        //追加されたTableのId
        public int[] Tables { get; set; }

        //追加されたRecordのId、並びは、Recordsが保持する配列順
        public int[] Records { get; set; }

        //追加されたValueListのId
        public int[] ValueLists { get; set; }

        public int GetTableId(int i) { return Get(this.Tables, i); }

        public int GetRecordId(int i) { return Get(this.Records, i); }

        public int GetValueListId(int i) { return Get(this.ValueLists, i); }

        /// <summary>
        /// No null or bounds check here: an unset array or an index outside it throws.
        /// </summary>
        private static int Get(int[] arr, int i)
        {
            return arr[i];
        }

        public void AddTable(int id) { this.Tables = Add(this.Tables, id); }

        public void AddRecord(int id) { this.Records = Add(this.Records, id); }

        public void AddValueList(int id) { this.ValueLists = Add(this.ValueLists, id); }

        /// <summary>
        /// Copies into a new array one longer and puts the id last, so a null array becomes a
        /// one-item array; for example [4, 7] plus 9 gives [4, 7, 9]. Every add allocates a new
        /// array.
        /// </summary>
        private static int[] Add(int[] srcArr, int id)
        {
            int len = (srcArr != null) ? srcArr.Length : 0;
            var dstArr = new int[len + 1];
            if (len > 0)
            {
                System.Array.Copy(srcArr, dstArr, len);
            }
            dstArr[len] = id;

            return dstArr;
        }
    }
}
