/*
 * Answers an age check with the data container URI, ages and names of data items, current settings
 * and unique properties; a reduced log type keeps only the URI and unique properties.
 * GetLogInstance passes that log type to the generic GetLogInstance, and Fail builds an error
 * response from the message and flags in one call.
 */
namespace WebApiCommon.Db
{
    public class AgeCheckResponseLog : DbResponse
    {
        public string DataContainerUri { get; set; }

        public DbUniquePropertiesContent UniqueProperties { get; set; }
    }

    public class AgeCheckResponse : DbResponse, ILogInstanceGettable
    {
        public string DataContainerUri { get; set; }

        public long[] DataAges { get; set; }

        public string[] DataNames { get; set; }

        public DbSettingsContent Settings { get; set; }

        //Options.RequestUniquePropertiesの場合、
        //または、データベース作成時に値を設定(作成日時、dbId)
        public DbUniquePropertiesContent UniqueProperties { get; set; }

        /// <summary>
        /// Null and empty DataNames both count as no data.
        /// </summary>
        public bool HasData() { return (this.DataNames != null && this.DataNames.Length != 0); }

        public static AgeCheckResponse Fail(
            string error, bool isFatal, bool isDbDeleted, bool isRestoration, DbResponseOption responseOption)
        {
            return new AgeCheckResponse()
            {
                Error =             error,
                IsFatal =           isFatal,
                IsDbDeleted =       isDbDeleted,
                IsRestoration =     isRestoration,
                Option =            responseOption
            };
        }

        public WebApiResponse GetLogInstance() =>
            this.GetLogInstance<AgeCheckResponseLog>();
    }
}
