/*
 * Base for web API responses that carry an error text and a warning text, where a null or empty
 * text means there is none. SetWarning keeps the first warning set, GetErrorMessage turns a
 * response into a message, and GetLogInstance copies a response into another response type through
 * JSON.
 */
using UtilitiesLib.Basic;

namespace WebApiCommon
{
    /// <summary>
    /// Web APIレスポンス
    /// </summary>
    public abstract class WebApiResponse
    {
        /// <summary>
        /// エラー
        /// </summary>
        public string Error { get; set; }

        /// <summary>
        /// エラーがあるか
        /// </summary>
        public bool HasError { get { return !string.IsNullOrEmpty(this.Error); } }

        /// <summary>
        /// 警告
        /// </summary>
        public string Warning { get; set; }

        /// <summary>
        /// 警告があるか
        /// </summary>
        public bool HasWarning { get { return !string.IsNullOrEmpty(this.Warning); } }

        /// <summary>
        /// Once a non-empty warning is stored, later calls are ignored; a null or empty value still
        /// leaves room for a later warning.
        /// </summary>
        public void SetWarning(string warning)
        {
            if (this.HasWarning)
            {
                return;
            }
            this.Warning = warning;
        }

        /// <summary>
        /// A null response gets a fixed communication-error message, a response with an error gets
        /// a fixed prefix plus its text, and otherwise the result is null.
        /// </summary>
        public static string GetErrorMessage(WebApiResponse response)
        {
            if (response != null)
            {
                if (response.HasError)
                {
                    return "エラーです。" + response.Error;
                }
            }
            else
            {
                return "通信エラーです。しばらくしてから再度実行して下さい。";
            }
            return null;
        }

        /// <summary>
        /// ログインスタンスを取得する
        /// </summary>
        /// <typeparam name="TLog"></typeparam>
        /// <returns></returns>
        protected TLog GetLogInstance<TLog>() where TLog : WebApiResponse
        {
            // Serializes this instance and deserializes the JSON as TLog, giving a new object
            // rather than this one cast.
            return JsonUtility.Deserialize<TLog>(JsonUtility.Serialize(this));
        }
    }
}
