/*
 * Edits a copy of the custom notification settings in a user control. The constructor clones the
 * given setting, or makes a new one when it is null, and binds that copy as DataContext. It also
 * fills three combo boxes from enums and wires help links. Changing the method combo updates the
 * button placeholder and shows only the input grid for that method. CheckSetting validates the
 * fields the selected method needs and throws CtiSettingErrorException naming the faulty control.
 * GetSetting hands back the edited copy.
 */
namespace Main.Cti.Setting.Custom
{
using InfoBase;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using UiSupporting;
using UtilitiesLib.Basic;
using UtilitiesLib.Net;
using UiSupporting.Behaviors;
using UiSupporting.UiUtilities;
using Infragistics.Controls.Editors;

///<summary>カスタム通知設定</summary>
public partial class CtiCustomSetting : UserControl
{
    #region private fields

    private readonly UiGlobal _uiGlobal;
    private readonly CustomSetting _customSetting;
    private readonly List<FrameworkElement> _methodElementList;

    #endregion

    #region constructor

    public CtiCustomSetting(UiGlobal uiGlobal, CustomSetting customSetting)
    {
        InitializeComponent();

        _uiGlobal = uiGlobal;
        // The JSON clone keeps edits away from the caller's object until GetSetting's result is
        // used.
        _customSetting = customSetting == null ? new CustomSetting() : JsonUtility.SerializingClone(customSetting);
        // Each element name must be the NotificationMethod name plus "Grid", because the selection
        // handler matches on element.Name.
        _methodElementList = new List<FrameworkElement> { ClipboardGrid, FileGrid, BrowserGrid, ProgramGrid };

        ControlUtility.SetupGroupBox(ConditionGroupBox);
        ControlUtility.SetupGroupBox(BrirarelPopupGroupBox);
        ControlUtility.SetupGroupBox(NotificationMethodGroupBox);

        //連想ヘルプ
        ConditionGroupHelpLink.SetHelp("カスタム通知を自動で行う条件を指定します。\n手動通知のみ場合はどちらもオフにして下さい。");
        BrirarelPopupGroupHelpLink.SetHelp("Brirarelの着信ポップアップを開くかどうか指定します。\nカスタム通知のみにする場合は「開かない」を選択して下さい。");
        CustomNoticeButtonHelpLink.SetHelp($"Brirarelの着信ポップアップに表示するボタン名です。\nボタンを表示するには着信ポップアップ設定で「カスタム通知ボタン」の項目をオンにして下さい。");

        //コンボボックス
        SetupCombo(ConditionOnymousDetailComboEditor, typeof(NotificationConditionDetail));
        SetupCombo(BrirarelPopupComboEditor, typeof(BrirarelPopupOpening));
        SetupCombo(NotificationMethodComboEditor, typeof(NotificationMethod));

        //カスタム通知の説明ページ
        SettingHyperlink.Click += ((a, b) => uiGlobal.JumpWebPage("https://www.help.example/_cti_custom_setting/"));

        //ブラウザの使用例
        UrlExampleHyperlink.Click += ((a, b) => uiGlobal.JumpWebPage("https://www.help.example/_cti_custom_url_example/"));

        //カスタム通知VBA説明
        NoticeVbaHyperlink.Click += ((a, b) => uiGlobal.JumpWebPage("https://www.help.example/_cti_vba_usage/"));

        //イベント
        NotificationMethodComboEditor.SelectionChanged += NotificationMethodComboEditorSelectionChanged;

        // Set after the combos get their item sources and value paths, so bound enum values have
        // items to match.
        DataContext = _customSetting;
    }

    #endregion

    #region private method

    private static void SetupCombo(XamComboEditor comboEditor, Type enumType)
    {
        comboEditor.ItemsSource = ItemCreator.CreateItemsFromEnum(enumType);
        // The bound value is each item's Value, while DisplayText is what the user sees.
        comboEditor.SelectedValuePath = "Value";
        comboEditor.DisplayMemberPath = "DisplayText";
    }

    ///<summary>通知方法のコンボボックスでの選択が変更された</summary>
    private void NotificationMethodComboEditorSelectionChanged(object sender, Infragistics.Controls.Editors.SelectionChangedEventArgs e)
    {
        // Reads the method from the bound setting, not from the event arguments.
        var method = _customSetting.NotificationMethod;

        //ポップアップボタンのプレースホルダーを更新
        var placeholderText = CustomSetting.GetDefaultCustomNoticeButtonName(method);
        PlaceHolderBehavior.SetPlaceHolderText(CustomNoticeButtonTextBlock, placeholderText);

        //選択した方法の入力欄を表示。他を非表示にする。
        var name = $"{method}Grid";
        foreach (var element in _methodElementList)
        {
            element.Visibility = element.Name == name ? Visibility.Visible : Visibility.Collapsed;
        }

        // The shared custom field text area is hidden only when no method is chosen.
        CustomFieldTextGrid.Visibility = method == NotificationMethod.None ? Visibility.Collapsed : Visibility.Visible;
    }

    #endregion

    #region public method

    public void CheckSetting()
    {
        // Each helper throws, so checking stops at the first failure. None and any method not
        // listed pass unchecked.
        switch (_customSetting.NotificationMethod)
        {
            case NotificationMethod.Clipboard:
                VerifyNotEmpty(_customSetting.NoticeClipboardText, ClipboardTextBox, "クリップボードの内容");
                break;
            case NotificationMethod.File:
                VerifyNotEmpty(_customSetting.NoticeFilePath, FilePathTextBox, "ファイルのパス");
                // The path may not contain field items, while the file text below is only checked
                // for emptiness.
                VerifyNotField(_customSetting.NoticeFilePath, FilePathTextBox, "ファイルのパス");
                VerifyNotEmpty(_customSetting.NoticeFileText, FileTextTextBox, "ファイルの内容");
                break;
            case NotificationMethod.Browser:
                VerifyNotEmpty(_customSetting.NoticeBrowserUrl, BrowserUrlTextBox, "ブラウザで開くURL");

                // Runs after the empty check, so an empty URL reports the missing-value message
                // first.
                if (!WebPageUtility.IsHttpUrl(_customSetting.NoticeBrowserUrl))
                    ThrowException("URL が http: または https: で始まっていません。", BrowserUrlTextBox);
                break;
            case NotificationMethod.Program:
                VerifyNotEmpty(_customSetting.NoticeProgramPath, ProgramPathTextBox, "プログラムのパス");
                VerifyNotField(_customSetting.NoticeProgramPath, ProgramPathTextBox, "プログラムのパス");
                break;
            case NotificationMethod.None:
                break;
        }
    }

    ///<summary>指定文字列に <#項目名#> が無いかをチェックする</summary>
    private static void VerifyNotField(string str, IInputElement element, string itemName)
    {
        if (CtiNotifyTextExtractor.HasFieldItem(str))
        {
            // The message embeds the name of the Field enum value through string interpolation.
            ThrowException($"{itemName}に {CtiNotifyTextExtractor.ItemType.Field} 項目は指定出来ません。", element);
        }
    }

    ///<summary>指定文字列が未入力でないかをチェックする</summary>
    private static void VerifyNotEmpty(string str, IInputElement element, string itemName)
    {
        if (string.IsNullOrEmpty(str))
        {
            ThrowException(itemName + "を指定してください。", element);
        }
    }

    ///<summary>エラーメッセージを指定して CtiSettingErrorException を投げる。</summary>
    private static void ThrowException(string msg, IInputElement errorElement)
    {
        // Carries the Custom tab and the control, so the exception identifies where the faulty
        // input is.
        throw new CtiSettingErrorException(msg, CtiSettingTab.Custom, errorElement);
    }

    public CustomSetting GetSetting()
    {
        // Returns the same cloned instance on every call, including edits that CheckSetting has
        // not validated.
        return _customSetting;
    }

    #endregion
}
}
