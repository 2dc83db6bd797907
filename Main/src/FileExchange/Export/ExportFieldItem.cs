using System;
using System.Collections.Generic;
using System.ComponentModel;
using DataStructure;
using Infragistics.Collections;

namespace Main.FileExchange.Export
{
    /// <summary>
    /// エクスポート設定の一覧の１行で、出力するかどうかを選ぶフィールドです。
    /// リンクフィールドは、リンク先テーブルのフィールドを子の行に持ちます。
    /// </summary>
    public class ExportFieldItem : INotifyPropertyChanged
    {
        private bool _output;
        private int _multiValueCount;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// 出力するか
        /// </summary>
        [DisplayName("出力")]
        public bool Output
        {
            get => _output;
            set
            {
                // An unchanged value raises no event.
                if (_output == value) return;
                _output = value;
                OnPropertyChanged(nameof(Output));
            }
        }

        /// <summary>
        /// フィールドのID
        /// </summary>
        public FieldId FieldId { get; set; }

        /// <summary>
        /// 一覧に表示する項目名で、出力の項目名行にも使います。
        /// </summary>
        [DisplayName("項目")]
        public string DbField { get; set; }

        /// <summary>
        /// フィールドの所属するバンド。リンク先のフィールドでは <see langword="null"/>。
        /// </summary>
        public IBand Band { get; set; }

        /// <summary>
        /// 複数値フィールドか
        /// </summary>
        public bool IsMultiValue { get; set; }

        /// <summary>
        /// 複数値を出力する個数。-1：すべて出力、0：最初の値だけ（出力列は１つ）、それ以外：その個数の列
        /// </summary>
        public int MultiValueCount
        {
            get => _multiValueCount;
            set
            {
                if (_multiValueCount == value) return;
                _multiValueCount = value;
                // MultiValueCountString is derived from this value, so both names are raised and
                // the grid refreshes the description too.
                OnPropertyChanged(nameof(MultiValueCount));
                OnPropertyChanged(nameof(MultiValueCountString));
            }
        }

        /// <summary>
        /// 複数値の出力の説明。複数値でなければ <see langword="null"/>。
        /// </summary>
        [DisplayName("複数値")]
        public string MultiValueCountString
        {
            get
            {
                if (!IsMultiValue) return null;
                switch (MultiValueCount)
                {
                    case -1: return "すべて出力";
                    case 0: return "最初の値のみ";
                    // For a count of 3 this gives "3個まで出力".
                    default: return $"{MultiValueCount}個まで出力";
                }
            }
        }

        /// <summary>
        /// リンク先テーブルのフィールド。リンクフィールドでなければ <see langword="null"/>。
        /// </summary>
        public ObservableCollectionExtended<ExportFieldItem> LinkFieldItems { get; set; }

        /// <summary>
        /// このフィールドが <paramref name="band"/> か、その上位のバンドに所属するか。
        /// 指定のバンドを出力するとき、上位のバンドのフィールドも一緒に出力できます。
        /// </summary>
        public bool HasBand(IBand band)
        {
            // Link target fields have no band, so they never match.
            if (band == null || Band == null) return false;

            var schema = band.Schema;
            // This walks from the given band up through its parents and stops after a band with an
            // empty ParentId. For an item in the root band, asking with a child band returns true.
            // For an item in a child band, asking with the root returns false.
            for (var current = band; current != null; current = current.ParentId.IsEmpty ? null : schema.GetBand(current.ParentId))
            {
                if (current.Id == Band.Id) return true;
            }
            return false;
        }

        /// <summary>
        /// 自分とリンク先のフィールドすべてに <paramref name="action"/> を行います。
        /// </summary>
        public void ProcessAllItem(Action<ExportFieldItem> action)
        {
            // Items are visited in pre-order: this item first, then each link item followed by its
            // own link items.
            action(this);
            if (LinkFieldItems == null) return;
            foreach (var item in LinkFieldItems)
            {
                item.ProcessAllItem(action);
            }
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
