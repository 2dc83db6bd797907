/*
 * Describes a client package for a web API response: a version string, an optional accepted
 * version, a URL and attached news. IsValid decides whether the package may be used as update
 * information. Filter narrows the news to a given client version by delegating to NewsInfo.
 */
using CommonData;
using System;
using WebApiCommon.News;

namespace WebApiCommon.VerInfo
{
    public class PackageInfo : WebApiResponse
    {
        public string Ver { get; set; }
        public string AcceptVer { get; set; } = null;
        public string Url { get; set; }
        /// <summary>
        /// ニュースは共有スペースを扱うクライアントのものだけの情報なので汎用性はない。
        /// また、一つのニュースに言語毎の情報を含む。
        /// </summary>
        public NewsInfo News { get; set; }

        public override string ToString()
        {
            // An anonymous type's ToString prints its members as '{ Ver = ..., Url = ...,
            // NewsCount = n }', so AcceptVer and the news text stay out of the output.
            return new { Ver, Url, NewsCount = GetNewsCount() }.ToString();
        }

        private int GetNewsCount()
        {
            return News != null ? News.GetItemCount() : 0;
        }

        /// <summary>
        /// アップデート情報として使用しても問題ないことのチェック。
        /// </summary>
        /// <returns></returns>
        public bool IsValid()
        {
            // 必須のデータ
            if (string.IsNullOrEmpty(Ver) || string.IsNullOrEmpty(Url)) return false;
            // バージョン番号にするコードの正当性チェック
            VersionInfo ver = VersionInfo.Parse(Ver);
            // Ver must also parse through VersionInfo.Parse, which reports failure here with null.
            if (ver == null) return false;
            // URLの正当性チェック
            try
            {
                // 絶対パスで有ることを求める。
                Uri uri = new Uri(Url);
                // The one-argument Uri constructor throws UriFormatException for a relative
                // string. The catch below turns that into false as well.
                if (!uri.IsAbsoluteUri) return false;
            }
            catch (UriFormatException)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// ニュース項目をフィルタする。
        /// </summary>
        public void Filter(VersionInfo clientVer)
        {
            // Does nothing when News is null.
            News?.Filter(clientVer);
        }
    }
}
