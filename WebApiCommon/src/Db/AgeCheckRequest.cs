/*
 * Request sending the client's db and setting ages, with an option giving upper ages and asking
 * for the unique properties.
 */
namespace WebApiCommon.Db
{
    public class AgeCheckRequest : DbRequest
    {
        public long DbAge { get; set; }

        public long SettingAge { get; set; }

        public AgeCheckOption Option { get; set; }
    }

    public class AgeCheckOption
    {
        public long DbAgeMax { get; set; }

        public long SettingAgeMax { get; set; }

        public bool RequestUniqueProperties { get; set; }
    }
}
