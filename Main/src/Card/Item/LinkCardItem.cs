using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using DataStructure;
using Infragistics.Windows.Editors;
using UiSupporting.DataGrid.TableLink;

namespace Main.Card.Item
{
    /// <summary>
    /// Card item of a single-value link field. It shows the captions of the linked records in the
    /// grid's link editor, which opens the record picker of the link table, and has a button that
    /// opens the linked record's card.
    /// </summary>
    internal abstract class LinkCardItem : CardItem
    {
        private readonly TableLinkComboEditor _comboEditor;
        private readonly TableLinkFieldConverter _converter;

        public override FrameworkElement Element { get; }
        public override Control EditorElement => _comboEditor;

        protected LinkCardItem(CardItemManager cardItemManager, IField field, FieldCardItemContent content)
            : base(cardItemManager, field, content)
        {
            _converter = new TableLinkFieldConverter(cardItemManager.UiGlobal.ValueListItemsManager, field, () => ViewRootRecord);
            _comboEditor = new TableLinkComboEditor { VerticalAlignment = VerticalAlignment.Top };

            var buttonList = new List<ButtonBase>
            {
                CreateButton("OpenCardIconStyle", "リンク先をカードで開く", OpenLinkCard, 1),
            };
            AddCalculationAutoInputButtonIfNeed(buttonList);
            Element = CreateButtonGrid(_comboEditor, buttonList);

            UpdateControl();
        }

        /// <summary>
        /// Opens the card of the linked record (an empty id lets the opener add one).
        /// </summary>
        protected abstract void OpenLinkRecord(RecordId linkRecordId);

        private void OpenLinkCard()
        {
            if (ViewRootRecord == null || !CheckLinkTable())
                return;

            OpenLinkRecord(GetLinkRecordId());
        }

        private RecordId GetLinkRecordId()
        {
            var ids = (_comboEditor.Value as TableLinkFieldValue)?.RecordIds;
            return ids is { Length: > 0 } ? ids[0] : RecordId.Empty;
        }

        protected override void UpdateControlInternal()
        {
            _comboEditor.IsReadOnly = IsReadOnly;
        }

        private void ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            InvokeCellChanged(new RoutedEventArgs());
        }

        protected override void BindInternal()
        {
            _comboEditor.ValueChanged -= ValueChanged;
            DiscardChangesInternal();
            _comboEditor.ValueChanged += ValueChanged;
        }

        protected override void AcceptChangesInternal()
        {
            using (SuppressCellChanged())
            {
                SetValue(_converter.ConvertBack(_comboEditor.Value, typeof(RecordId), null, CultureInfo.CurrentCulture));
            }
        }

        protected override void DiscardChangesInternal()
        {
            using (SuppressCellChanged())
            {
                _comboEditor.Value = _converter.Convert(GetValue(), typeof(TableLinkFieldValue), null, CultureInfo.CurrentCulture);
            }
        }
    }

    /// <summary>
    /// Card item of a direct link (ダイレクト リンク) field.
    /// </summary>
    internal class TableLinkCardItem : LinkCardItem
    {
        public TableLinkCardItem(CardItemManager cardItemManager, IField field, FieldCardItemContent content)
            : base(cardItemManager, field, content)
        {
        }

        protected override void OpenLinkRecord(RecordId linkRecordId)
        {
            CardOpener.OpenCardTableLink(ViewRootRecord, Field, linkRecordId, null);
        }
    }

    /// <summary>
    /// Card item of a key link (キー リンク) field.
    /// </summary>
    internal class AutoLinkCardItem : LinkCardItem
    {
        public AutoLinkCardItem(CardItemManager cardItemManager, IField field, FieldCardItemContent content)
            : base(cardItemManager, field, content)
        {
        }

        protected override void OpenLinkRecord(RecordId linkRecordId)
        {
            CardOpener.OpenCardAutoLink(ViewRootRecord, Field, linkRecordId);
        }
    }
}
