/*
 * Holds a contract DLL's file name, last-write ticks and raw bytes, read from disk by Load. It
 * summarizes them as a ContractDllInfo whose size is the byte count.
 */
using System.IO;

namespace WebApiCommon.Contract
{
    public class ContractDllBody
    {
        public string FileName { get; set; }
        public long FileTicks { get; set; }
        public byte[] Bytes { get; set; }

        public ContractDllInfo GetInfo()
        {
            return new ContractDllInfo
            {
                FileName = FileName,
                FileTicks = FileTicks,
                FileSize = Bytes.Length,
            };
        }

        public static ContractDllBody Load(string path)
        {
            // FileTicks come from LastWriteTime, which is local time, not UTC.
            var fileInfo = new FileInfo(path);
            byte[] bytes = File.ReadAllBytes(path);

            return new ContractDllBody
            {
                FileName = Path.GetFileName(path),
                FileTicks = fileInfo.LastWriteTime.Ticks,
                Bytes = bytes,
            };
        }
    }

}
