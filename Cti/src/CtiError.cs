using System;
using CommonData;

namespace Cti
{
    /// <summary>
    /// CTI機器の接続エラー (Start の戻り値、ErrorOccurred の引数)
    /// </summary>
    public class CtiError
    {
        public CtiError(string portOrHostName, CtiType ctiType, string message, Exception exception = null)
        {
            PortOrHostName = portOrHostName;
            CtiType = ctiType;
            Message = message;
            Exception = exception;
        }

        /// <summary>
        /// COMポート名またはSIPのホスト
        /// </summary>
        public string PortOrHostName { get; }

        /// <summary>
        /// CTIタイプ
        /// </summary>
        public CtiType CtiType { get; }

        /// <summary>
        /// エラーメッセージ
        /// </summary>
        public string Message { get; }

        /// <summary>
        /// 原因の例外 (ない場合は null)
        /// </summary>
        public Exception Exception { get; }

        /// <summary>
        /// The message headed by the device name and its port or host, e.g.
        /// "アロハND5/6 (COM3)\n接続に失敗しました。".
        /// </summary>
        public string GetMessageWithCtiName()
        {
            var ctiName = NameAttribute.GetName(CtiType) ?? CtiType.ToString();
            return string.IsNullOrEmpty(PortOrHostName)
                ? $"{ctiName}\n{Message}"
                : $"{ctiName} ({PortOrHostName})\n{Message}";
        }
    }
}
