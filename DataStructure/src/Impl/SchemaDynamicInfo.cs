/*
 * Tracks when the dynamic-field configuration last changed. Update serializes every field with
 * dynamic settings, using its actual data type, to JSON. If the schema age rose since the last
 * call, DynamicAge takes the schema age. Otherwise a changed JSON sets it to the database age. The
 * JSON is stored on every call for the next comparison.
 */
using DataStructure.Util;
using System.Collections.Generic;
using UtilitiesLib.Basic;

namespace DataStructure.Impl
{
    /// <summary>
    /// 動的変更カラム構成のための情報を扱うクラス
    /// </summary>
    public class SchemaDynamicInfo
    {
        /// <summary>
        /// 最後に動的変更カラム構成手段が使われたDynamicAge 設定値(非連続)
        /// </summary>
        public long DynamicAge
        {
            get; private set;
        }

        private string _dynamicFieldsJson = null;

        /// <summary>
        /// データベーススキーマから情報を更新
        /// </summary>
        /// <param name="schema">スキーマ</param>
        /// <param name="dbAge">データベースのAge</param>
        public void Update(ISchema schema, long dbAge)
        {
            string currentJson = GetDynamicFieldsJson(schema);
            // _schemaAge starts at -1, so the first call takes this branch whenever the schema age
            // is above -1.
            if (_schemaAge < schema.Age)
            {
                DynamicAge = _schemaAge = schema.Age;
            }
            else if (_dynamicFieldsJson != currentJson)
            {
                DynamicAge = dbAge;
            }
            _dynamicFieldsJson = currentJson;
        }

        private static string GetDynamicFieldsJson(ISchema schema)
        {
            var list = new List<DataStructure.Serialization.FieldContent>();
            schema.ProcessFields(field => GetDynamicFieldContent(field, list));
            return JsonUtility.StringSerialize(list);
        }

        private static void GetDynamicFieldContent(IField field, List<DataStructure.Serialization.FieldContent> list)
        {
            if (!field.IsDynamicSetting())
            {
                return;
            }
            var content = new DataStructure.Serialization.FieldContent(field.GetImplField());
            // The actual data type overwrites the stored one, so a change of actual type changes
            // the JSON.
            content.DataType = (int)field.GetActualDataType();
            list.Add(content);
        }

        private long _schemaAge = -1;//(非連続)
    }
}
