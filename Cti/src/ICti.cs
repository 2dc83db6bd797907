/*
 * Common contract for caller-ID sources, which report incoming calls through TelCalled and
 * failures through ErrorOccurred, and are ended with Stop.
 */
using System;

namespace Cti
{
    public interface ICti : IDisposable
    {
        bool IsRetry { get; set; }

        /// <summary>
        /// 電話の着信処理
        /// </summary>
        event Action<ICti, string, TelInfo> TelCalled;
        event Action<ICti, string, CtiError> ErrorOccurred;

        CtiType CtiType { get; }

        bool IsOpened { get; }

        Action<string> Logout { get; set; }

        bool Stop(bool hasError = false);
    }
}
