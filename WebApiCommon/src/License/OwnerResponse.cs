/*
 * Response types for owner commands. OwnerResponse returns one owner's email, name and id, plus
 * the licenses, options and pay spaces attached to it. OwnersResponse returns one summary row per
 * owner, with counts. Each full response implements ILogInstanceGettable by naming a ...Log type
 * through the generic GetLogInstance helper.
 */
namespace WebApiCommon.License
{
    /// <summary>
    /// Declares only the scalar owner fields of OwnerResponse, without the license, option and
    /// pay-space arrays.
    /// </summary>
    public class OwnerResponseLog : WebApiResponse
    {
        public string EMail { get; set; }
        public string Name { get; set; }
        public OwnerId Owner { get; set; }
    }

    /// <summary>
    /// ウェブAPI OwnerInfo ほか専用の出力構造体。
    /// </summary>
    public class OwnerResponse : WebApiResponse, ILogInstanceGettable
    {
        /// <summary>
        /// Owner の E-メール。
        /// </summary>
        public string EMail { get; set; }
        
        /// <summary>
        /// オーナーの名前。
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// オーナーのID。
        /// </summary>
        public OwnerId Owner { get; set; }
        
        public LicenseResult[] Licenses { get; set; }
        
        /// <summary>
        /// オーナーのオプション。
        /// </summary>
        public OptionResult[] Options { get; set; }

        public PaySpaceResult[] PaySpaces { get; set; }

        public WebApiResponse GetLogInstance()
        {
            return this.GetLogInstance<OwnerResponseLog>();
        }
    }

    public class OwnersRequest : WebApiRequest
    {
    }

    /// <summary>
    /// Adds no members beyond WebApiResponse, so Items has no counterpart here.
    /// </summary>
    public class OwnersResponseLog : WebApiResponse
    {
    }

    public class OwnersResponse : WebApiResponse, ILogInstanceGettable
    {
        public OwnerItem[] Items { get; set; }

        public WebApiResponse GetLogInstance()
        {
            return this.GetLogInstance<OwnersResponseLog>();
        }
    }

    public class OwnerItem
    {
        public OwnerId Owner { get; set; }
        public string EMail { get; set; }
        public string Name { get; set; }
        public int ProCount { get; set; }
        public int PaySpaceCount { get; set; }
        public int OptionCount { get; set; }
    }
}
