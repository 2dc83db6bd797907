using System.ComponentModel;
using System.Linq;
using DataStructure;

namespace Main.FieldDefinition
{
    /// <summary>
    /// １階層のフィールドビューの一覧です。フィールド一覧表のデータソースになり、
    /// 表で追加された行は、この階層の新しいフィールドになります。
    /// </summary>
    public class DefViewFieldCollection : BindingList<DefViewField>
    {
        /// <summary>
        /// 所属するバンドビュー
        /// </summary>
        private readonly DefViewBand _viewBand;

        /// <summary>
        /// <paramref name="viewBand"/> のバンドが持つフィールドで一覧を作成します。
        /// </summary>
        /// <param name="viewBand">所属するバンドビュー</param>
        public DefViewFieldCollection(DefViewBand viewBand)
        {
            _viewBand = viewBand;

            var band = viewBand.Band;
            foreach (var fieldId in band.FieldIds)
            {
                Add(new DefViewField(viewBand, band.GetField(fieldId)));
            }

            AllowNew = true;
            AllowRemove = true;
        }

        /// <summary>
        /// 表の追加行から、テーブルの新しいフィールドを作成します。
        /// </summary>
        protected override object AddNewCore()
        {
            var field = _viewBand.ViewSchema.Table.CreateField();
            var viewField = new DefViewField(_viewBand, field, true);
            Add(viewField);
            return viewField;
        }

        /// <summary>
        /// 指定のIDを持つフィールドビューを取得します。
        /// </summary>
        /// <param name="id">フィールドのID</param>
        /// <returns>見つけたフィールドビュー、なければ <see langword="null"/></returns>
        internal DefViewField GetViewField(FieldId id)
        {
            return this.FirstOrDefault(viewField => viewField.Field.Id == id);
        }

        /// <summary>
        /// この一覧の並びで、バンドのフィールドを設定しなおします。
        /// </summary>
        /// <param name="updateContents">リンク先に合わせた内容も更新するなら<see langword="true"/></param>
        internal void UpdateDataStructure(bool updateContents)
        {
            if (updateContents)
            {
                foreach (var viewField in this)
                {
                    viewField.UpdateAutoLinkMultiValue();
                }
            }

            // Removed rows drop out of the band here; new rows get their IDs.
            _viewBand.Band.SetFields(this.Select(viewField => viewField.Field).ToList());
        }
    }
}
