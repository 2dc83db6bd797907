/*
 * Derives a nonzero number from the volume serial of the drive that holds the system directory,
 * read through WMI, and caches it in a static field. A result of 0 means the serial could not be
 * read, and since 0 is never cached, a failed lookup is tried again on the next call.
 */
using System;
using System.Management;
using System.Security.Permissions;
using System.Security;

namespace UtilitiesLib.Basic
{
    /// <summary>
    /// システム上のデバイスを識別する際のユーティリティです。
    /// </summary>
    public static class SystemInfo
    {
        /// <summary>
        /// システムドライブのデバイス識別子を返します。
        /// 取得できない場合は0を返します。
        /// </summary>
        /// <returns>デバイス識別子</returns>
        public static long GetSystemSerial()
        {
            if (_systemSerial != 0)
            {
                return _systemSerial;
            }
            try
            {
                string drivePath;
                {
                    // Windows\system32
                    string systemDir = Environment.SystemDirectory;
                    // A path such as C:\Windows\system32 yields "C:"; a path without a drive
                    // letter, such as a network path, makes the method return 0.
                    if (systemDir.Length >= 2 && systemDir[1] == ':')
                    {
                        // システムドライブ名を取得
                        drivePath = systemDir.Substring(0, 2);
                    }
                    else
                    {
                        return 0;
                    }
                }
                using (ManagementObject logicalDisk = new ManagementObject($"Win32_LogicalDisk.DeviceID=\"{drivePath}\""))
                {
                    // If the property is missing, not a string or empty, the method falls through
                    // and returns 0.
                    if (logicalDisk["VolumeSerialNumber"] is string serialStr && !String.IsNullOrEmpty(serialStr))
                    {
                        return _systemSerial = GetLong(serialStr);
                    }
                }
            }
            catch (SecurityException)
            {
                ;
            }
            catch (Exception)
            {
                ;
            }
            return 0;
        }
        /// <summary>
        /// 文字列から数値を算出します。
        /// </summary>
        /// <param name="str">文字列</param>
        /// <returns>算出した値</returns>
        private static long GetLong(string str)
        {
            // Folds each character into a base-257 polynomial seeded with 1: for "AB",
            // 1*257+65=322, then 322*257+66=82820.
            long v = 1;
            foreach(char c in str)
            {
                v = v * 257 + c;
            }
            // A result of 0 is turned into 1 so that it cannot be mistaken for the "not read"
            // value that GetSystemSerial checks.
            if(v==0)
            {
                v = 1;
            }
            return v;
        }
        /// <summary>
        /// システムシリアルの値。
        /// </summary>
        private static long _systemSerial;
    }
}
