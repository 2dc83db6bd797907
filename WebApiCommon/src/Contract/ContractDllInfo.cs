/*
 * Describes a contract DLL by file name, write-time ticks and byte size.
 */
namespace WebApiCommon.Contract
{
    public class ContractDllInfo
    {
        public string FileName { get; set; }
        public long FileTicks { get; set; }
        public long FileSize { get; set; }
    }
}
