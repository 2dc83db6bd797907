/*
 * Holds the site's fixed addresses: the no-reply sender, the base domain, help and feature pages
 * on the main host, and account and redirect pages on the secure host. They are constants, so
 * assemblies that use them keep the values they were built with until rebuilt.
 */
namespace WebApiCommon
{
    public static class WebInfo
    {
        /// <summary>
        /// Sender address for outgoing mail that takes no replies.
        /// </summary>
        public const string NoReplyEmail = "no-reply@brirarel.example";

        /// <summary>
        /// Bare domain with no scheme or trailing slash; the URLs below repeat it in full rather
        /// than building on it.
        /// </summary>
        public const string BaseDomain = "brirarel.example";

        /// <summary>
        /// Root and help pages on the main host; every entry ends in a slash unless it has a
        /// fragment.
        /// </summary>
        public const string RootUrl = "https://www.brirarel.example/";
        public const string HelpUrl = "https://www.brirarel.example/i/";
        public const string FirstStepUrl = "https://www.brirarel.example/i/first/";
        /// <summary>
        /// The fragment targets the sharing section of the free-plan page.
        /// </summary>
        public const string AboutShareSpaceUrl = "https://www.brirarel.example/free/#share";
        public const string ContactUrl = "https://www.brirarel.example/contact/";
        public const string UpgradeUrl = "https://www.brirarel.example/free/upgrade/";

        /// <summary>
        /// Help topic pages. The first four end in a fragment naming a section of the page; the
        /// rest end in a slash.
        /// </summary>
        public const string CreateDbUrl = "https://www.brirarel.example/_create_db/#create";
        public const string RecordCountUrl = "https://www.brirarel.example/_record_count/#records";
        public const string FieldDisplaySettingUrl = "https://www.brirarel.example/_field_display/#field_display";
        public const string FieldWidthSettingUrl = "https://www.brirarel.example/_field_width/#field_width";
        public const string DownloadUrl = "https://www.brirarel.example/_download/";
        public const string BuyOptionsPaidSpaces = "https://www.brirarel.example/_buy_option/";
        public const string HistoryUrl = "https://www.brirarel.example/_history/";
        public const string CreateTableUrl = "https://www.brirarel.example/_create_table/";
        public const string TableDefinitionUrl = "https://www.brirarel.example/_table_def/";
        public const string LayerAndLinkUrl = "https://www.brirarel.example/_layer_and_link/";
        public const string LinkBasicUrl = "https://www.brirarel.example/_link_basic/";
        public const string LinkApplicationUrl = "https://www.brirarel.example/_link_application/";
        public const string AutoInputSettingUrl = "https://www.brirarel.example/_auto_input_setting/";
        public const string FormulaUrl = "https://www.brirarel.example/_formula/";
        public const string ShareUrl = "https://www.brirarel.example/_share/";
        public const string ShareStepUrl = "https://www.brirarel.example/_share_step/";
        /// <summary>
        /// Pages for the CTI feature, grouped by setup, device, popup, custom URL, VBA and
        /// multi-line use.
        /// </summary>
        public const string CtiSystemUrl = "https://www.brirarel.example/_cti_system/";
        public const string CtiSetupUrl = "https://www.brirarel.example/_cti_setup/";
        public const string CtiDeviceSettingUrl = "https://www.brirarel.example/_cti_device_setting/";
        public const string CtiPopupSettingUrl = "https://www.brirarel.example/_cti_popup_setting/";
        public const string CtiCustomSettingUrl = "https://www.brirarel.example/_cti_custom_setting/";
        public const string CtiCustomUrlExampleUrl = "https://www.brirarel.example/_cti_custom_url_example/";
        public const string CtiVbaUsageUrl = "https://www.brirarel.example/_cti_vba_usage/";
        public const string CtiMultiLineUrl = "https://www.brirarel.example/_cti_multi_line/";
        public const string DbHistoryUrl = "https://www.brirarel.example/_db_history/";
        public const string TableLayoutSavingUrl = "https://www.brirarel.example/_table_layout_saving/";
        public const string ResidentUrl = "https://www.brirarel.example/_resident/";
        public const string ImportUrl = "https://www.brirarel.example/_import/";
        public const string ExportUrl = "https://www.brirarel.example/_export/";
        public const string PrintTableUrl = "https://www.brirarel.example/_print_table/";
        public const string AppSettingUrl = "https://www.brirarel.example/_app_setting/";
        public const string SettingUrl = "https://www.brirarel.example/_setting/";
        public const string OutputUrl = "https://www.brirarel.example/_output/";
        public const string PackingUrl = "https://www.brirarel.example/_packing/";
        public const string UsersUrl = "https://www.brirarel.example/_users/";
        public const string PermissionsUrl = "https://www.brirarel.example/_permissions/";
        public const string ConditionalFormattingUrl = "https://www.brirarel.example/_conditional_formatting/";
        public const string RecordSortUrl = "https://www.brirarel.example/_record_sort/";
        public const string CardLayoutUrl = "https://www.brirarel.example/_card_layout/";
        public const string CardLayoutEditUrl = "https://www.brirarel.example/_card_layout_edit/";
        public const string CardLayoutItemUrl = "https://www.brirarel.example/_card_layout_item/";
        public const string Win10FontUrl = "https://www.brirarel.example/_win10font/";
        public const string XctiUsageUrl = "https://www.brirarel.example/_xcti_usage/";


        /// <summary>
        /// Root of the secure host, which serves account pages rather than help pages.
        /// </summary>
        public const string SslRootUrl = "https://ssl.brirarel.example/";

        /// <summary>
        /// Pages for requesting a function and reissuing a license.
        /// </summary>
        public const string FunctionRequestUrl = "https://ssl.brirarel.example/function/info/";
        public const string LicenseReissueUrl = "https://ssl.brirarel.example/home/reissue/";

        /// <summary>
        /// Base for redirects; the event form sits one level below it.
        /// </summary>
        public const string RedirectUrl = "https://ssl.brirarel.example/url/";
        public const string RedirectEventUrl = "https://ssl.brirarel.example/url/event/";
    }
}
