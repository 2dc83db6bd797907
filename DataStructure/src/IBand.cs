using System.Collections.Generic;

namespace DataStructure
{
    /// <summary>
    /// バンドのインターフェース
    /// </summary>
    public interface IBand
    {
        /// <summary>
        /// スキーマ
        /// </summary>
        ISchema Schema { get; }

        /// <summary>
        /// ID
        /// </summary>
        BandId Id { get; }

        /// <summary>
        /// 親バンドID
        /// </summary>
        BandId ParentId { get; }

        /// <summary>
        /// バンド名
        /// </summary>
        string Name { get; set; }

        /// <summary>
        /// フィールドIDのリスト
        /// </summary>
        FieldId[] FieldIds { get; }

        /// <summary>
        /// フィールドの取得
        /// </summary>
        /// <param name="fieldId">フィールドID</param>
        IField GetField(FieldId fieldId);

        /// <summary>
        /// フィールドの設定
        /// </summary>
        /// <param name="fields">フィールド</param>
        void SetFields(IList<IField> fields);

        /// <summary>
        /// 子バンドのリスト
        /// </summary>
        BandId[] ChildIds { get; }

        /// <summary>
        /// 子バンドの取得
        /// </summary>
        /// <returns>子バンドのリスト</returns>
        IEnumerable<IBand> GetChildren();

        /// <summary>
        /// 子バンドの追加
        /// </summary>
        /// <param name="band">バンド</param>
        void AddChild(IBand band);

        /// <summary>
        /// 子バンドの設定
        /// </summary>
        /// <param name="bands">バンド</param>
        void SetChildren(IBand[] bands);

        /// <summary>
        /// レコード生成
        /// </summary>
        IRecord CreateRecord();
        
    }
}
