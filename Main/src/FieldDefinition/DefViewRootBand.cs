using System.Collections.Generic;
using DataStructure;
using static DataStructure.FieldExtensions;

namespace Main.FieldDefinition
{
    /// <summary>
    /// ルート用の <see cref="DefViewBand"/>。
    /// </summary>
    public class DefViewRootBand : DefViewBand
    {
        /// <summary>
        /// ルートかどうか
        /// </summary>
        internal override bool IsRoot
        {
            get { return true;  }
        }

        /// <summary>
        /// <paramref name="band"/>を保持するような、<see cref="DefViewBand"/>の
        /// インスタンスを作成します。
        /// </summary>
        /// <param name="band">保持して使う <see cref="IBand"/> インスタンス</param>
        /// <param name="captionFieldId">キーのフィールドの ID</param>
        /// <param name="viewSchema">このテーブルの、ビュー境にかかわる情報</param>
        public DefViewRootBand(IBand band, FieldId captionFieldId, DefViewSchema viewSchema) : base(band, viewSchema)
        {
            // With an empty ID no field is marked, so the root starts without a caption and Check
            // will report NoCaptionField.
            if (captionFieldId.IsEmpty) { return; }

            foreach (var field in FieldCollection)
            {
                // Only the root's own fields are searched. A caption ID that belongs to a subgroup
                // field leaves every field unmarked.
                if (field.Field.Id == captionFieldId)
                {
                    // The loop returns right after the first match, so at most one field is marked
                    // as caption.
                    field.IsCaption = true;
                    return;
                }
            }
        }

        /// <summary>
        /// リンクタイプが自己リンクであり、かつリンク先テーブルが引数 <paramref name="tableId"/> と一致しているものを返します。
        /// </summary>
        /// <param name="tableId">自テーブルの ID</param>
        /// <returns>見つかった配列。</returns>
        public IField[] GetSelfLinkFields(TableId tableId)
        {
            var list = new List<IField>();

            // With an empty table ID the tree is not searched, and an empty array is returned.
            if (!tableId.IsEmpty)
            {
                GetSelfLinkFields(list, tableId);
            }
            return list.ToArray();
        }
    }
}
