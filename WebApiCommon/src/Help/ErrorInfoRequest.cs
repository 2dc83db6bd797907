/*
 * Error report request combining a time string, the user's operation, symptom and error texts, an
 * expected-or-unexpected flag and a snapshot of the PC.
 */
namespace WebApiCommon.Help
{
    public class ErrorInfoRequest : WebApiRequest
    {
        /// <summary>
        /// Kept as a string, so its format is set by the sender.
        /// </summary>
        public string DateTime { get; set; }

        public ErrorPcInfo PcInfo { get; set; }

        /// <summary>
        /// true: 予期しないエラー
        /// false: 予期されたエラー
        /// </summary>
        public bool IsUnexpectedError { get; set; }

        public string OperationText { get; set; }

        public string PhenomenonText { get; set; }

        public string ErrorText { get; set; }
    }

    /// <summary>
    /// Machine snapshot covering memory, processor count, free space per drive, bitness, OS,
    /// culture, terminal, db details, security software and a resend flag; several sizes are kept
    /// as strings.
    /// </summary>
    public class ErrorPcInfo
    {
        public string TotalPhysicalMemory { get; set; }

        public int ProcessorCount { get; set; }

        public string[] DriveFreeGB { get; set; }

        public bool Is64Bit { get; set; }

        public string OsVersion { get; set; }

        public string CultureName { get; set; }

        public bool? IsPro { get; set; }

        public long Terminal { get; set; }

        public string PcIdCode { get; set; }

        public bool? HasVc { get; set; }

        public string DbType { get; set; }

        public long? ShareDb { get; set; }

        public string DbVer { get; set; }

        public string SdataCc { get; set; }

        public string[] SecuritySoftware { get; set; }

        public bool Resend { get; set; }
    }
}
