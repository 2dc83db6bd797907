/*
 * Stores the template entries together with the highest entry id ever used, and offers lookup by
 * id, a name-clash check, add-or-replace and delete. Entries are matched on their int Id. Every
 * method treats a null Items array as an empty list, and Update creates the array on first use.
 */
using System.Linq;

namespace Main.Output {
    /// <summary>
    /// 出力テンプレートコンテンツ。
    /// <para>DBに保存されるレイアウトコンテンツ。</para>
    /// </summary>
    public class OutputTemplateContent {
        /// <summary>
        /// 最後に出力テンプレートに保存したID。
        /// </summary>
        public int LastItemId { get; set; }

        /// <summary>
        /// プレビュー項目コンテンツ。
        /// </summary>
        public OutputTemplateItemContent[] Items { get; set; }

        /// <summary>
        /// テンプレート名を取得する。
        /// </summary>
        /// <param name="id">テンプレートデータID。</param>
        /// <returns>テンプレート名。</returns>
        public string GetTemplateName(TemplateDataId id) {
            return FindItem(id)?.Name;
        }

        /// <summary>
        /// 指定のIDのテンプレート項目を検索して返す。
        /// <para>見つからなければnull。</para>
        /// </summary>
        /// <param name="id">テンプレートトデータID。</param>
        /// <returns>テンプレート項目。</returns>
        public OutputTemplateItemContent FindItem(TemplateDataId id) {
            // Returns the first entry with a matching id; Update replaces an entry whose id
            // already exists instead of adding a second one.
            return Items?.FirstOrDefault(item => item.Id == id.Value);
        }

        /// <summary>
        /// 同じ名前の項目が存在するか判定する。
        /// </summary>
        /// <param name="item">変更の項目。</param>
        /// <returns>存在するなら、true。</returns>
        public bool HasSameName(OutputTemplateItemContent item) {
            return HasSameName(item.GetTemplateDataId(), item.Name);
        }

        /// <summary>
        /// 同じ名前の項目が存在するか判定する。
        /// </summary>
        /// <param name="dataId">変更のテンプレートデータ。</param>
        /// <param name="name">変更の名前。</param>
        /// <returns>存在するなら、true。</returns>
        public bool HasSameName(TemplateDataId dataId, string name) {
            // Names are compared with case-sensitive ordinal equality, and the entry whose id
            // equals dataId is skipped.
            return Items?.Any(i => i.Id != dataId.Value && i.Name == name) ?? false;
        }
        
        /// <summary>
        /// アイテム項目を更新する。
        /// <para>指定のコードの項目がない場合は追加する。</para>
        /// </summary>
        /// <param name="item">アイテム項目。</param>
        public void Update(OutputTemplateItemContent item) {
            // LastItemId never decreases, even when the replaced entry has a lower id.
            LastItemId = System.Math.Max(LastItemId, item.Id);
            if (Items == null) {
                Items = new[]{ item };
                return;
            }

            // 既にある場合は更新する。
            for (var i = 0; i < Items.Length; i++) {
                if (Items[i].Id == item.Id) {
                    Items[i] = item;
                    return;
                }
            }

            // ない場合は追加する。
            Items = new System.Collections.Generic.List<OutputTemplateItemContent>(Items) { item }.ToArray();
        }

        /// <summary>
        /// 指定のIDの出力テンプレートコンテンツを削除する。
        /// </summary>
        /// <param name="id">テンプレートデータID。</param>
        /// <returns>削除したらtrue。</returns>
        public bool Delete(TemplateDataId id) {
            if (Items == null) {
                return false;
            }

            // A new array is built, so existing references to the old Items keep their contents;
            // an unchanged length means no entry matched.
            var items = Items.Where(item => item.Id != id.Value).ToArray();
            if(items.Length == Items.Length) {
                return false;
            }
            Items = items;
            return true;
        }
    }
}
