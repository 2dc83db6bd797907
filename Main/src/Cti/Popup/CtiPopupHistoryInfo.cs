namespace Main.Cti.Popup
{
using System;

///<summary>着信履歴情報</summary>
public class CtiPopupHistoryInfo
{
    #region public property

    ///<summary>直近で着信した時刻</summary>
    public DateTime LatestCalled { get; set; }

    ///<summary>着信回数</summary>
    public int RepeatCount { get; set; }

    #endregion
}
}
