namespace Main.Data
{
    /// <summary>
    /// Size of the open database at exit, kept in the usage statistics.
    /// </summary>
    public class EndAppData
    {
        public int TableCount { get; set; }

        public int RecordTotalCount { get; set; }

        public bool IsShareDb { get; set; }
    }
}
