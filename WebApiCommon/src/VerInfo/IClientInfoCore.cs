/*
 * Contract for client-side figures: a version string, table, record and output counts, usage
 * hours, device limits, OS version parts, and two nullable flags.
 */
using System;

namespace WebApiCommon.VerInfo
{
    public interface IClientInfoCore
    {
        string Version { get; set; }
        int CtiMonthCount { get; set; }
        int TableCount { get; set; }
        int RecordTotalCount { get; set; }
        bool? IsShareDb { get; set; }
        bool? IsPro { get; set; }
        int UsageHours { get; set; }
        int CtiMaxDeviceType { get; set; }
        int CtiMaxDeviceTotal { get; set; }
        int[] OsVer { get; set; }
        int OutputCount { get; set; }
    }
}
