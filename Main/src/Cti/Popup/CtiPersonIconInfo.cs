/*
 * Maps a phone-number search result to the icon style name and description shown for a caller.
 * Instances come only from the private factory, so both properties are read-only outside the
 * class. None and any value not listed return null, so callers must handle a missing icon.
 */
namespace Main.Cti.Popup
{

/// <summary>顧客アイコン情報</summary>
public class CtiPersonIconInfo
{
    #region property

    /// <summary>スタイル名</summary>
    public string StyleName { get; private set; }

    /// <summary>説明</summary>
    public string Description { get; private set; }

    #endregion

    #region factory method

    public static CtiPersonIconInfo GetIconInfo(CtiPopupTelSearchResult searchResult)
    {
        switch (searchResult)
        {
            case CtiPopupTelSearchResult.None:
                return null;
            case CtiPopupTelSearchResult.Found:
                return New("RepeaterPersonIconStyle", "着信番号が登録済み (リピーター)");
            case CtiPopupTelSearchResult.NotFound:
                return New("NewPersonIconStyle", "着信番号が未登録 (新規客)");
            // Unlike None, this still returns an info object, with a null Description, so an
            // unknown icon is shown rather than no icon.
            case CtiPopupTelSearchResult.NoSearch:
                //検索結果未取得状態では未知のアイコンを表示する
                return New("LargeUnknownIconStyle", null);
            default:
                return null;
        }
    }

    private static CtiPersonIconInfo New(string styleName, string description)
    {
        return new CtiPersonIconInfo
        {
            StyleName = styleName,
            Description = description
        };
    }

    #endregion
}
}
