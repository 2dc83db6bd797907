namespace WebApiCommon
{
    /// <summary>
    /// Web APIリクエスト
    /// </summary>
    public abstract class WebApiRequest
    {
        /// <summary>
        /// 送信元クライアントの版数。送信直前に設定される。
        /// </summary>
        public string Ver { get; set; }
    }
}
