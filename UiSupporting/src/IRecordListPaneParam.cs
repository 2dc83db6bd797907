namespace UiSupporting
{
    /// <summary>
    /// 表形式ペインを開くときの内容（フィルター・集計など）。中身は開く側（メイン）が決める
    /// </summary>
    public interface IRecordListPaneParam
    {
    }
}
