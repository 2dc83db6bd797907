/*
 * Holds what an incoming-call popup shows and builds the destination text from it. GetDestInfo
 * puts the optional terminal name in full-width brackets, then CtiName, then the detail from
 * GetDestDetail after a full-width colon when asked. GetDestDetail prefers the called number and
 * otherwise falls back to the COM port plus port string. GetDestNormalizedDetail passes no
 * splitter, so the raw number is normalized. TelInfo is used without a null check, so it must be
 * set before any of these methods run.
 */
namespace Main.Cti.Popup
{
using global::Cti;
using DataStructure;
using InfoBase;
using System;
using System.Text;
using UtilitiesLib.Basic;

///<summary>着信ポップアップのウィンドウに表示する情報</summary>
public class CtiPopupInfo
{
    #region public property

    ///<summary>着呼日時 (複数着信の最初を表示する)</summary>
    public DateTime CallingDateTime { get; set; } = DateTime.MinValue;

    ///<summary>電話情報</summary>
    public TelInfo TelInfo { get; set; }

    ///<summary>番号照会結果</summary>
    public CtiPopupTelSearchResult SearchResult { get; set; }

    ///<summary>着信履歴</summary>
    public CtiPopupHistoryInfo HistoryInfo { get; set; }

    ///<summary>受信端末情報</summary>
    public TerminalInfo DestTerminal { get; set; }

    /// <summary>送信先情報</summary>
    /// <param name="detail">子情報を末尾に表示するかどうか</param>
    /// <param name="telNoSplitter">電話番号の分割に使用する</param>
    public string GetDestInfo(bool detail, TelNoSplitter telNoSplitter)
    {
        var bld = new StringBuilder();

        //名前
        var name = DestTerminal?.Name;
        if (!string.IsNullOrEmpty(name))
        {
            bld.Append($"＜{name}＞");
        }

        //CtiName
        var ctiName = TelInfo.CtiName;
        bld.Append($"{ctiName}");

        // Without detail the text ends here; for example, name "受付" and CtiName "A" give "＜受付＞A".
        if (!detail) return bld.ToString();

        var destDetail = GetDestDetail(telNoSplitter);
        if (!string.IsNullOrEmpty(destDetail))
        {
            bld.Append($"：{destDetail}");
        }

        return bld.ToString();
    }

    /// <summary>送信先の詳細 (電話番号またはポート)</summary>
    /// <param name="telNoSplitter">電話番号の分割に使用する</param>
    public string GetDestDetail(TelNoSplitter telNoSplitter)
    {
        if (!string.IsNullOrEmpty(TelInfo.TelNoTo))
        {
            // A null splitter or a null split result both fall back to the unsplit number.
            return telNoSplitter?.Split(TelInfo.TelNoTo) ?? TelInfo.TelNoTo;
        }

        var bld = new StringBuilder();
        if (!string.IsNullOrEmpty(TelInfo.ComPort))
        {
            bld.Append(TelInfo.ComPort);

            var portString = TelInfo.GetTelPortString();
            if (!string.IsNullOrEmpty(portString))
            {
                // For example, port "COM3" and port string "2" give "COM3/2"; with no port string,
                // only "COM3".
                bld.Append($"/{portString}");
            }

            return bld.ToString();
        }

        // Neither number nor port is set, so GetDestInfo adds no colon part.
        return null;
    }

    /// <summary>送信先の詳細 (電話番号またはポート) を正規化したもの</summary>
    public string GetDestNormalizedDetail()
    {
        return DestGroupItem.NormalizeDetail(GetDestDetail(null));
    }
    #endregion
}
}
