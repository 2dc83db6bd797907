/*
 * Holds one status message for a StatusManager and decides what it shows. SetMessageUrl turns a
 * URL into a click action and passes it to SetMessage, which replaces or clears the stored info
 * and then asks the manager to refresh. The manager reads the result back through GetInfo, which
 * hides closed or empty messages.
 */
using System;

namespace Main.StatusArea {
    /// <summary>
    /// ステータスインフォメーション表示情報を提供するクラス
    /// </summary>
    public class StatusMessageAccessor {
        // 親のステータスマネージャーの参照
        private readonly StatusManager _manager;

        // メッセージ情報
        private StatusMessageInfo _info;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="manager">ステータスマネージャー</param>
        public StatusMessageAccessor(StatusManager manager) {
            _manager = manager;
        }

        /// <summary>
        /// メッセージをセットする
        /// </summary>
        /// <param name="message">表示するメッセージ</param>
        /// <param name="action">実施するアクション</param>
        public void SetMessage(string message, Action action = null, bool canClose = false) {
            // Repeating the current text with no action is skipped, so the manager is not
            // refreshed; any call that passes an action always rebuilds the info.
            if (message == _info?.Message && action == null) {
                return;
            }

            // A null or empty message clears the info, so GetInfo then returns null.
            _info = string.IsNullOrEmpty(message)
                ? null
                : new StatusMessageInfo(message, action, canClose, this);

            _manager.UpdateMessage();
        }

        /// <summary>
        /// URLを指定してメッセージをセットする
        /// </summary>
        /// <param name="message">表示するメッセージ</param>
        /// <param name="url">URL</param>
        public void SetMessageUrl(string message, string url, bool canClose = false) {
            // Without a URL the message gets no click action.
            var action = string.IsNullOrEmpty(url)
                ? null
                : new Action(() => OpenUrl(url));

            SetMessage(message, action, canClose);
        }

        private void OpenUrl(string url) {
            _manager.WebPageHelper.JumpWebPage(url);
        }

        /// <summary>
        /// 表示情報を取得する
        /// </summary>
        /// <returns>表示情報</returns>
        public StatusMessageInfo GetInfo() {
            // The field is read once so the checks and the return use the same instance.
            var info = _info;

            // A closed message stays stored until the next SetMessage but is no longer returned.
            if ((info == null) || info.IsClosed || string.IsNullOrEmpty(info.Message)) {
                return null;
            }

            return info;
        }
    }
}
