namespace WebApiCommon.Db
{
    /// <summary>
    /// History limits for each plan type.
    /// </summary>
    public class DbHistoryMaxInfo
    {
        //definition の DbHistoryMax.GetMax(DbHistoryPlanType.Waiting) を参照
        public int AvailableMax { get; set; }

        //definition の DbHistoryMax.GetMax(DbHistoryPlanType.Free) を参照
        public int FreeMax { get; set; }

        //definition の DbHistoryMax.GetMax(DbHistoryPlanType.Paid) を参照
        public int PaidMax { get; set; }
    }
}
