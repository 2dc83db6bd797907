/*
 * Carries the port name, CTI type and phone kind that ComCti.Start reads, and checks that the port
 * name has the expected shape.
 */
using System.Text.RegularExpressions;

namespace Cti.Com
{
    /// <summary>
    /// 初期化で使用するパラメータ
    /// </summary>
    public class ComInfo
    {
        /// <summary>
        /// CTIタイプ
        /// </summary>
        public CtiType CtiType { get; set; }

        /// <summary>
        /// COMポートのポート名
        /// </summary>
        public string PortName { get; set; }

        /// <summary>
        /// 電話機の種別
        /// </summary>
        public AlohaPhoneKind PhoneKind { get; set; }

        /// <summary>
        /// COM_xxで形式が正しい場合は、true
        /// </summary>
        public bool CheckPortName()
        {
            if (PortName == null) return false;
            // Matching is exact and case-sensitive: "COM3" passes, while "com3", "COM" and "COM3 "
            // fail.
            return PortNameRegex.IsMatch(PortName);
        }

        private static readonly Regex PortNameRegex = new Regex(@"^COM\d+$", RegexOptions.Compiled);
    }
}
