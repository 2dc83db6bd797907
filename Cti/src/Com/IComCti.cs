namespace Cti.Com
{
    public interface IComCti : ICti
    {
        /// <summary>
        /// 開始
        /// </summary>
        /// <param name="comInfo">comポート情報</param>
        /// <returns>null if no error-or-no wait, not null if error-or-wait</returns>
        CtiError Start(ComInfo comInfo);

        /// <summary>
        /// 対応状況チェック
        /// </summary>
        /// <param name="portInfo">reported port to check support</param>
        DetectedResult CheckSupport(PortInfo portInfo);
    }
}
