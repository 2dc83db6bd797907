/*
 * Runs a CTI device attached to a serial port and reports incoming calls and connection errors to
 * subscribers. Subclasses supply the types they accept, a detection probe and the start sequence.
 * The base class wraps the probe and start steps so that I/O, access, invalid-operation and
 * timeout exceptions become logged null results or CtiError values. OpenedCom holds the one open
 * port, and setting it moves the ExceptionOccurred subscription, so an asynchronous port error
 * closes the port through Stop and then raises ErrorOccurred. Start may run only while no port is
 * open, and Stop disposes and clears the port so Start can run again.
 */
using System;
using System.Linq;

namespace Cti.Com
{
    /// <summary>
    /// COMポートのCTIの基底クラス。
    /// </summary>
    public abstract class ComCti : IComCti
    {
        /// <summary>
        /// Backing field for CtiType; it keeps the enum's default value until a supported type is
        /// assigned.
        /// </summary>
        private CtiType _ctiType;

        /// <summary>
        /// 対応するCTIタイプ
        /// </summary>
        protected abstract CtiType[] SupportedTypes { get; }

        /// <summary>
        /// CTIが再接続場合は、true
        /// </summary>
        public bool IsRetry { get; set; }

        /// <summary>
        /// 開かれている場合、true
        /// </summary>
        public bool IsOpened => (_openedCom != null);

        /// <summary>
        /// CTIタイプ
        /// </summary>
        public CtiType CtiType
        {
            get => _ctiType;
            set
            {
                // A value that is not in SupportedTypes is silently ignored and the old value
                // stays. For example, assigning Keitai to InsMateCti, whose list is only InsMate,
                // leaves CtiType unchanged.
                if (CanSupport(value))
                {
                    _ctiType = value;
                }
            }
        }

        /// <summary>
        /// COMポートの操作を行うクラス
        /// </summary>
        private ComAccess _openedCom;

        /// <summary>
        /// COMポートの操作を行うクラス
        /// </summary>
        protected ComAccess OpenedCom
        {
            get => _openedCom;
            set
            {
                // Detach from the outgoing port first so that a port which was replaced or cleared
                // can no longer close this instance or raise ErrorOccurred.
                if (_openedCom != null)
                {
                    _openedCom.ExceptionOccurred -= ExceptionOccurredHandler;
                }
                _openedCom = value;
                if (_openedCom != null)
                {
                    // Because the old handler is removed before this one is added, assigning the
                    // same port again still leaves exactly one subscription.
                    _openedCom.ExceptionOccurred += ExceptionOccurredHandler;
                }
            }
        }

        /// <summary>
        /// 指定したCTIタイプを扱えるならtrue
        /// </summary>
        /// <param name="type">CTIタイプ</param>
        /// <returns>扱えるならtrue</returns>
        private bool CanSupport(CtiType type) => SupportedTypes.Any(supportedType => type == supportedType);

        /// <summary>
        /// COMポートを返す。
        /// </summary>
        /// <returns>COMポート</returns>
        protected string GetComPort() => _openedCom?.PortName;

        /// <summary>
        /// データ通話発生時に着信イベントを呼びだす。
        /// </summary>
        /// <param name="portName">ポート名</param>
        /// <param name="telInfo">電話情報</param>
        protected void TelCalledInvoke(string portName, TelInfo telInfo)
        {
            // telInfo must not be null, because its fields are read for the log before the event
            // is raised.
            LogLine("TelCalled({0}, {1}, \"{2}\")", portName, telInfo.CallType, telInfo.TelNo);
            TelCalled?.Invoke(this, portName, telInfo);
        }

        /// <summary>
        /// 非同期側で発生した例外処理
        /// </summary>
        /// <param name="portName">COMポート名</param>
        /// <param name="exception">発生した例外</param>
        private void ExceptionOccurredHandler(string portName, Exception exception)
        {
            // Logs "例外なし" in place of the type name when the port reports an error without an
            // exception.
            LogLine("ExceptionOccurredHandler({0}, {1}) msg:{2}, ex:{3}", portName, _ctiType, "CTIの接続にエラーが発生しました。", (exception == null) ? "例外なし" : exception.GetType().Name);
            // The port is closed before subscribers are told, so handlers of ErrorOccurred already
            // see IsOpened as false and may call Start again.
            Stop(true);
            var ctiError = new CtiError(portName, _ctiType, "CTIの接続にエラーが発生しました。", exception);
            ErrorOccurred?.Invoke(this, portName, ctiError);
        }

        /// <summary>
        /// ログを出力する
        /// </summary>
        /// <param name="format">出力形式</param>
        /// <param name="args">引数</param>
        protected void LogLine(string format, params object[] args)
        {
            // With no Logout sink, logging does nothing. Otherwise CRLF is appended to the format,
            // so literal braces in a format string would make string.Format throw.
            if (Logout == null) return;
            Logout(string.Format(format+"\r\n", args));
        }

        public System.Action<string> Logout { get; set; }

        /// <summary>
        /// Turns a failed probe into null, the same answer as "not supported".
        /// CtiNotSupportedException is dropped without a log, the three I/O-related types are
        /// logged, and any other exception type propagates to the caller.
        /// </summary>
        public DetectedResult CheckSupport(PortInfo portInfo)
        {
            try
            {
                return CheckSupportInternal(portInfo);
            }
            catch (CtiNotSupportedException)
            {
                return null;
            }
            catch (InvalidOperationException exception)
            {
                ErrorLogInCheckSupport(portInfo, exception);
                return null;
            }
            catch (System.IO.IOException exception)
            {
                ErrorLogInCheckSupport(portInfo, exception);
                return null;
            }
            catch (UnauthorizedAccessException exception)
            {
                ErrorLogInCheckSupport(portInfo, exception);
                return null;
            }
        }

        /// <summary>
        /// ポート情報に指定されているCTIか確認する
        /// </summary>
        /// <param name="portInfo">ポート情報</param>
        /// <returns>対応しているならCTIタイプ、それ以外はnull</returns>
        protected abstract DetectedResult CheckSupportInternal(PortInfo portInfo);

        /// <summary>
        /// 例外で終了した際のログを出力する
        /// </summary>
        /// <param name="portInfo">ポート情報</param>
        /// <param name="exception">発生した例外</param>
        private void ErrorLogInCheckSupport(PortInfo portInfo, Exception exception)
        {
            LogLine("CheckSupport({0}) {1}: {2}", portInfo.PortName, exception.GetType().Name, exception.Message);
        }

        /// <summary>
        /// Returns whatever StartInternal returns; InsMateCti returns null on success. Each handled
        /// exception is mapped to a user-facing message and a CtiError.
        /// </summary>
        public CtiError Start(ComInfo comInfo)
        {
            // A second Start without a Stop in between throws, rather than returning a CtiError.
            if (OpenedCom != null)
            {
                throw new CtiInvalidOperationException("already started.");
            }

            var portName = comInfo.PortName;
            try
            {
                // StartInternal may assign OpenedCom and then fail. Each handled path goes through
                // ErrorProcessInStart, which calls Stop, so the port never stays open after a
                // handled failure.
                return StartInternal(comInfo);
            }
            catch (InvalidOperationException exception)
            {
                return ErrorProcessInStart(portName, "接続に失敗しました。", exception);
            }
            catch (System.IO.IOException exception)
            {
                return ErrorProcessInStart(portName, "接続に失敗しました。", exception);
            }
            catch (UnauthorizedAccessException exception)
            {
                // UnauthorizedAccessException is reported as the port already being in use by
                // something else.
                return ErrorProcessInStart(portName, "既に使われているため接続できません。", exception);
            }
            catch (TimeoutException exception)
            {
                return ErrorProcessInStart(portName, "CTI機器の反応がありません。ケーブルの挿し直しやPCの再起動などを行って下さい。", exception);
            }
        }

        /// <summary>
        /// 送信機の設定に失敗した際のエラー処理を行う
        /// </summary>
        /// <param name="portName">ポート名</param>
        /// <returns>CTIエラー</returns>
        protected CtiError ErrorProcessInStartWithSetting(string portName)
        {
            // Subclasses use this when the device does not answer the identification probes at
            // all.
            return ErrorProcessInStart(portName, "接続機器の指定が間違っています。");
        }

        /// <summary>
        /// 送信機の再設定に失敗した際のエラー処理を行う
        /// </summary>
        /// <param name="portName">ポート名</param>
        /// <returns>CTIエラー</returns>
        protected CtiError ErrorProcessInStartWithConnecting(string portName)
        {
            // Subclasses use this when the device was identified but rejected a configuration
            // command.
            return ErrorProcessInStart(portName, "接続に失敗しました。");
        }

        /// <summary>
        /// 送信機の開始に失敗した際のエラー処理を行う
        /// </summary>
        /// <param name="portName">ポート名</param>
        /// <param name="msg">メッセージ</param>
        /// <param name="exception">発生した例外</param>
        /// <returns>CTIエラー</returns>
        protected CtiError ErrorProcessInStart(string portName, string msg, Exception exception = null)
        {
            // When no exception is given, "例外なし" and "-" stand in for the exception's type name
            // and message.
            LogLine("Start({0}=>{1}) msg:{2}, {3}: {4}", portName, _ctiType, msg, (exception==null)?"例外なし":exception.GetType().Name, (exception==null)?"-": exception.Message);
            // Closes any port StartInternal opened, so IsOpened is false afterwards and a new
            // Start is allowed.
            Stop(true);
            return new CtiError(portName, _ctiType, msg, exception);
        }

        /// <summary>
        /// Returns true only when an open port was disposed and cleared. It returns false when
        /// nothing was open or when Dispose threw one of the caught types.
        /// </summary>
        public bool Stop(bool hasError)
        {
            try
            {
                if (OpenedCom != null)
                {
                    // If Dispose throws, the following assignment is skipped, so OpenedCom stays
                    // set and IsOpened stays true.
                    OpenedCom.Dispose();
                    // Going through the property setter also removes the ExceptionOccurred
                    // subscription.
                    OpenedCom = null;
                    return true;
                }
            }
            catch (InvalidOperationException exception)
            {
                ErrorLogInStop(exception);
            }
            catch (System.IO.IOException exception)
            {
                ErrorLogInStop(exception);
            }
            catch (UnauthorizedAccessException exception)
            {
                ErrorLogInStop(exception);
            }
            return false;
        }

        /// <summary>
        /// 例外で終了した際のログを出力する
        /// </summary>
        /// <param name="exception">発生した例外</param>
        private void ErrorLogInStop(Exception exception)
        {
            // When OpenedCom is null, string.Format prints the null port name as an empty string.
            var portName = (OpenedCom == null) ? null : OpenedCom.PortName;
            LogLine("Stop({0}) {1}: {2}", portName, exception.GetType().Name, exception.Message);
        }

        /// <summary>
        /// CTIを破棄する。
        /// </summary>
        public void Dispose()
        {
            // Lets a using block or an owner's Dispose call close the port the same way Stop does.
            Stop(false);
        }

        /// <summary>
        /// 着信イベント
        /// </summary>
        public event Action<ICti, string, TelInfo> TelCalled = (e, i, l) => { };

        /// <summary>
        /// エラー発生イベント
        /// </summary>
        public event Action<ICti, string, CtiError> ErrorOccurred = (e, i, l) => { };

        /// <summary>
        /// 送信機の開始を行う
        /// </summary>
        /// <param name="comInfo">COMポート情報</param>
        /// <returns>CTIエラー</returns>
        protected abstract CtiError StartInternal(ComInfo comInfo);
    }
}
