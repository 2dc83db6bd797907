namespace WebApiCommon
{
    /// <summary>
    /// Eメールで送られる確認コードによる認証のやり取り。
    /// 最初の要求で確認コードの送信を求め、応答の Id と Pass を入力されたコードと共に送り返す。
    /// </summary>
    public static class WebApiVerification
    {
        /// <summary>
        /// Code and VerifyCode both have value 1, so they compare equal, and a switch can list only
        /// one of them.
        /// </summary>
        public enum RequestType
        {
            /// <summary>
            /// 確認コードの送信を求める。
            /// </summary>
            RequestCode = 0,

            /// <summary>
            /// 確認コードを照合する。
            /// </summary>
            VerifyCode = 1,

            /// <summary>
            /// VerifyCode と同じ。
            /// </summary>
            Code = VerifyCode,
        }

        public class Request
        {
            public RequestType Type { get; set; }

            public string Id { get; set; }

            public string Pass { get; set; }

            public int Code { get; set; }
        }

        /// <summary>
        /// 確認コードを送ったときの控え。照合の要求でそのまま送り返す。
        /// </summary>
        public class Response
        {
            public string Id { get; set; }

            public string Pass { get; set; }
        }

        /// <summary>
        /// Only Type is set. Id and Pass stay null, and Code stays 0.
        /// </summary>
        public static Request GetRequestCode()
        {
            return new Request { Type = RequestType.RequestCode };
        }

        /// <summary>
        /// code が null なら確認コードの送信要求、そうでなければ result への照合要求を作る。
        /// </summary>
        public static Request CreateInstance(int? code, Response result)
        {
            // A null result still makes a verify request, with Id and Pass null.
            if (code == null)
            {
                return GetRequestCode();
            }
            return new Request
            {
                Type = RequestType.VerifyCode,
                Id = result?.Id,
                Pass = result?.Pass,
                Code = code.Value,
            };
        }
    }
}
