/*
 * Response returning the setting age and whether the request's age was stale.
 */
namespace WebApiCommon.Db
{
    public class SendShareSettingResponse : DbResponse
    {
        public long SettingAge { get; set; }

        //受理側が最新SettingAgeより古いリクエストを受け取ったと判断できる場合はtrue
        public bool IsOldRequestAge { get; set; }
    }
}
