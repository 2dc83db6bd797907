namespace Themes
{
    /// <summary>
    /// ディクショナリキー定義
    /// </summary>
    public static class KeyDef
    {
        /// <summary>ビットマップ画像サイズ[pixel]</summary>
        public const double IconSize = 16;
        /// <summary>ボタンに格納するビットマップ画像サイズ[pixel]</summary>
        public const double IconButtonSize = 24;
        /// <summary>データプレゼンタのビットマップセルプロパティ幅[pixel]</summary>
        public const double IconButtonCellWidth = 28;

        /// <summary>miniUpIconスタイルディクショナリキー</summary>
        public const string MiniUpIconStyle = "MiniUpIconStyle";
        /// <summary>miniDownIconスタイルディクショナリキー</summary>
        public const string MiniDownIconStyle = "MiniDownIconStyle";
        /// <summary>miniSwapIconスタイルディクショナリキー</summary>
        public const string MiniSwapIconStyle = "MiniSwapIconStyle";
        /// <summary>miniPlusIconスタイルディクショナリキー</summary>
        public const string MiniPlusIconStyle = "MiniPlusIconStyle";
        /// <summary>menuIconスタイルディクショナリキー</summary>
        public const string MenuIconStyle = "MenuIconStyle";
        /// <summary>detailIconスタイルディクショナリキー</summary>
        public const string DetailIconStyle = "DetailIconStyle";
        /// <summary>penIconスタイルディクショナリキー</summary>
        public const string PenIconStyle = "PenIconStyle";
        /// <summary>writingPenIconスタイルディクショナリキー</summary>
        public const string WritingPenIconStyle = "WritingPenIconStyle";
        /// <summary>updateIconスタイルディクショナリキー</summary>
        public const string UpdateIconStyle = "UpdateIconStyle";
        /// <summary>addIconスタイルディクショナリキー</summary>
        public const string AddIconStyle = "AddIconStyle";
        /// <summary>addSmallIconスタイルディクショナリキー</summary>
        public const string AddSmallIconStyle = "AddSmallIconStyle";
        /// <summary>deleteIconスタイルディクショナリキー</summary>
        public const string DeleteIconStyle = "DeleteIconStyle";
        /// <summary>clearIconスタイルディクショナリキー</summary>
        public const string ClearIconStyle = "ClearIconStyle";
        /// <summary>findIconスタイルディクショナリキー</summary>
        public const string FindIconStyle = "FindIconStyle";
        /// <summary>openIconスタイルディクショナリキー</summary>
        public const string OpenIconStyle = "OpenIconStyle";
        /// <summary>openCardIconスタイルディクショナリキー</summary>
        public const string OpenCardIconStyle = "OpenCardIconStyle";
        /// <summary>closeIconスタイルディクショナリキー</summary>
        public const string CloseIconStyle = "CloseIconStyle";
        /// <summary>connectIconスタイルディクショナリキー</summary>
        public const string ConnectIconStyle = "ConnectIconStyle";
        /// <summary>connectErrorIconスタイルディクショナリキー</summary>
        public const string ConnectErrorIconStyle = "ConnectErrorIconStyle";
        /// <summary>disconnectIconスタイルディクショナリキー</summary>
        public const string DisconnectIconStyle = "DisconnectIconStyle";
        /// <summary>allIconスタイルディクショナリキー</summary>
        public const string AllIconStyle = "AllIconStyle";
        /// <summary>oneIconスタイルディクショナリキー</summary>
        public const string OneIconStyle = "OneIconStyle";
        /// <summary>spaceIconスタイルディクショナリキー</summary>
        public const string SpaceIconStyle = "SpaceIconStyle";
        /// <summary>emptyIconスタイルディクショナリキー</summary>
        public const string EmptyIconStyle = "EmptyIconStyle";
        /// <summary>mapIconスタイルディクショナリキー</summary>
        public const string MapIconStyle = "MapIconStyle";
        /// <summary>browserIconスタイルディクショナリキー</summary>
        public const string BrowserIconStyle = "BrowserIconStyle";
        /// <summary>windowIconスタイルディクショナリキー</summary>
        public const string WindowIconStyle = "WindowIconStyle";
        /// <summary>mailIconスタイルディクショナリキー</summary>
        public const string MailIconStyle = "MailIconStyle";
        /// <summary>cloudGrayIconスタイルディクショナリキー</summary>
        public const string CloudGrayIconStyle = "CloudGrayIconStyle";
        /// <summary>cloudBlueIconスタイルディクショナリキー</summary>
        public const string CloudBlueIconStyle = "CloudBlueIconStyle";
        /// <summary>yellowHandIconスタイルディクショナリキー</summary>
        public const string YellowHandIconStyle = "YellowHandIconStyle";
        /// <summary>grayHandIconスタイルディクショナリキー</summary>
        public const string GrayHandIconStyle = "GrayHandIconStyle";
        /// <summary>zipMarkIconスタイルディクショナリキー</summary>
        public const string ZipMarkIconStyle = "ZipMarkIconStyle";
        /// <summary>settingIconスタイルディクショナリキー</summary>
        public const string SettingIconStyle = "SettingIconStyle";
        /// <summary>residentIconスタイルディクショナリキー</summary>
        public const string ResidentIconStyle = "ResidentIconStyle";
        /// <summary>singleItemIconスタイルディクショナリキー</summary>
        public const string SingleItemIconStyle = "SingleItemIconStyle";
        /// <summary>multiItemIconスタイルディクショナリキー</summary>
        public const string MultiItemIconStyle = "MultiItemIconStyle";
        /// <summary>repeatItemIconスタイルディクショナリキー</summary>
        public const string RepeatItemIconStyle = "RepeatItemIconStyle";
        /// <summary>folderIconスタイルディクショナリキー</summary>
        public const string FolderIconStyle = "FolderIconStyle";
        /// <summary>fileIconスタイルディクショナリキー</summary>
        public const string FileIconStyle = "FileIconStyle";
        /// <summary>sigmaIconスタイルディクショナリキー</summary>
        public const string SigmaIconStyle = "SigmaIconStyle";

        /// <summary>cardレイアウトアイコンスタイルディクショナリキー</summary>
        public const string LayoutCardIconStyle = "LayoutCardIconStyle";
        /// <summary>divideGroupレイアウトアイコンスタイルディクショナリキー</summary>
        public const string LayoutDivideGroupIconStyle = "LayoutDivideGroupIconStyle";
        /// <summary>groupレイアウトアイコンスタイルディクショナリキー</summary>
        public const string LayoutGroupIconStyle = "LayoutGroupIconStyle";
        /// <summary>fiedsレイアウトアイコンスタイルディクショナリキー</summary>
        public const string LayoutFieldIconStyle = "LayoutFieldIconStyle";
        /// <summary>spaceレイアウトアイコンスタイルディクショナリキー</summary>
        public const string LayoutSpaceIconStyle = "LayoutSpaceIconStyle";
        /// <summary>separatorレイアウトアイコンスタイルディクショナリキー</summary>
        public const string LayoutSeparatorIconStyle = "LayoutSeparatorIconStyle";

        /// <summary>newPersonスタイルディクショナリキー</summary>
        public const string NewPersonIconStyle = "NewPersonIconStyle";
        /// <summary>repeaterPersonスタイルディクショナリキー</summary>
        public const string RepeaterPersonIconStyle = "RepeaterPersonIconStyle";

        /// <summary>大型糞アイコンスタイルディクショナリキー</summary>
        public const string LargeUnknownIconStyle = "LargeUnknownIconStyle";
    }
}
