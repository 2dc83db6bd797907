/*
 * Configures the combo boxes of the link settings. Each Setup method binds its combo through
 * ControlUtility.SetupSelectComboEditor and sets a tooltip describing the eligible items. It also
 * hooks DropDownOpening so that an empty list cancels the drop-down and shows an explanatory
 * message instead. Callers pass isAutoLink, which only changes the message caption between link
 * wording and search wording.
 */
using Infragistics.Windows.Editors;
using Main.FieldDefinition;
using System.ComponentModel;
using System.Linq;
using UiSupporting.UiUtilities;
using DataStructure;
using UiSupporting;
using UiSupporting.ComboEditor;

namespace Main.FieldDefinition.TableLink
{
    internal class LinkControlHelper
    {
        /// <summary>
        /// Used only to show the empty-list messages.
        /// </summary>
        private readonly UiGlobal _uiGlobal;

        public LinkControlHelper(UiGlobal uiGlobal, DefViewSchema viewSchema)
        {
            _uiGlobal = uiGlobal;
        }

        public void SetupSourceFieldCombo(Infragistics.Controls.Editors.XamComboEditor sourceFieldCombo, bool isAutoLink)
        {
            ControlUtility.SetupSelectComboEditor(sourceFieldCombo, "SourceFieldId", ConverterStore.FieldIdConverter);
            // The tooltip describes eligible source fields: not multi-value, and not long text,
            // link, or calculated/reference type.
            sourceFieldCombo.ToolTip = "複数値でなく、長いテキスト型・リンク型・計算/参照型でもないフィールド";

            sourceFieldCombo.DropDownOpening += (sender, args) => CheckComboItem(sender, args,
                "複数値でなく、長いテキスト型・リンク型・計算/参照型でもないフィールドが一つもありません。",
                isAutoLink ? "リンク元フィールド" : "検索元フィールド");
        }

        public void SetupLinkTableCombo(Infragistics.Controls.Editors.XamComboEditor linkTableCombo)
        {
            ControlUtility.SetupSelectComboEditor(linkTableCombo, "LinkOtherTableId", ConverterStore.TableIdConverter);

            // The empty-list message explains that the database needs at least two tables before
            // linking.
            linkTableCombo.DropDownOpening += (sender, args) => CheckComboItem(sender, args,
                "リンクするためのテーブルがありません。データベース内に最低２つはテーブルが必要です。",
                "リンク先テーブル");
        }

        public void SetupLinkFieldCombo(Infragistics.Controls.Editors.XamComboEditor linkFieldCombo, bool isAutoLink)
        {
            ControlUtility.SetupSelectComboEditor(linkFieldCombo, "LinkFieldId", ConverterStore.FieldIdConverter);
            // Eligible link fields share the source field's data type.
            linkFieldCombo.ToolTip = "リンク元と同じデータ型のフィールド";

            linkFieldCombo.DropDownOpening += (sender, args) => CheckComboItem(sender, args,
                "リンク先のテーブルに、リンク元と同じデータ型のフィールドがありません。",
                isAutoLink ? "リンク先フィールド" : "検索先フィールド");
        }

        public void SetupLinkDisplayFieldCombo(Infragistics.Controls.Editors.XamComboEditor linkDisplayFieldCombo)
        {
            ControlUtility.SetupSelectComboEditor(linkDisplayFieldCombo, "LinkDisplayFieldId", ConverterStore.FieldIdConverter);
            // The display field may be any non-link field.
            linkDisplayFieldCombo.ToolTip = "リンク以外のフィールド";

            linkDisplayFieldCombo.DropDownOpening += (sender, args) => CheckComboItem(sender, args,
                "リンク先のテーブルに、リンク以外のフィールドがありません。",
                "表示フィールド");
        }

        /// <summary>
        /// Each handler closes over its own message and caption. The check runs each time the
        /// drop-down opens, so a list that becomes empty later is still caught.
        /// </summary>
        private void CheckComboItem(object sender, CancelEventArgs args, string msg, string caption)
        {
            if (HasItem(sender as Infragistics.Controls.Editors.XamComboEditor)) return;

            // Cancelling keeps an empty drop-down from opening.
            args.Cancel = true;
            _uiGlobal.ShowMessage(msg, caption);
        }

        private static bool HasItem(Infragistics.Controls.Editors.XamComboEditor combo)
        {
            // Any stops at the first element, so large lists are not fully enumerated.
            return combo.ItemsSource.Cast<object>().Any();
        }
    }
}
