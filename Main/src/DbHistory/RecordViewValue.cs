namespace Main.DbHistory
{
    /// <summary>
    /// Special entries of the record filter combo, stored in the same int set as record numbers.
    /// Deleted is "[レコード以外]" and Normal is "[レコードのみ]" (see DbHistoryManager.GetSpecialRecordItem).
    /// </summary>
    public enum RecordViewValue
    {
        Deleted = DbHistoryModel.NonRecordValue,
        Normal = DbHistoryModel.AnyRecordValue,
    }
}
