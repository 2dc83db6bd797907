/*
 * Holds a value list's name, data type and value array. Create accepts only ShortText or Number
 * and sets an empty string[] or double[] to match. StringValues and DoubleValues return the array
 * only when it has that element type and a shared empty array otherwise, so a Number list reads as
 * no strings rather than converted text.
 */
using System;
using System.Diagnostics;
using UtilitiesLib.Basic;

namespace DataStructure {
    /// <summary>
    /// ValueList がシリアライズするデータまとめ。
    /// </summary>
    public class ValueListData {

        /// <summary>
        /// One shared instance with an empty name, made through Create and marked bound.
        /// </summary>
        public static readonly ValueListData Empty = Create("", DataType.ShortText).Bound();

        private bool _isBound = false;
        private string _name;
        private DataType _dataType;
        private Array _values;

        /// <summary>
        /// 名前。
        /// </summary>
        public string Name {
            get { return _name; }
            set { _name = value; }
        }

        /// <summary>
        /// データ型。
        /// </summary>
        public DataType DataType {
            get { return _dataType; }
            set { _dataType = value; }
        }

        /// <summary>
        /// リストを表すデータ配列。
        /// </summary>
        public Array Values {
            get { return _values; }
            set { _values = value; }
        }

        public string[] StringValues => Values as string[] ?? ConstData.EmptyStrings;

        public double[] DoubleValues => Values as double[] ?? ConstData.EmptyDoubles;

        #region 内部メソッド

        /// <summary>
        /// Bind を外すことができなくします。
        /// </summary>
        /// <returns>自分自身を返します。</returns>
        internal ValueListData Bound() {
            // Returns this so it can be chained onto Create, as Empty does.
            this._isBound = true;
            return this;
        }

        /// <summary>
        /// 名前とデータ型でインスタンスを作ります。
        /// </summary>
        /// <param name="name">値リスト名。</param>
        /// <param name="dataType">データ型。</param>
        /// <returns>新規作成データ。</returns>
        public static ValueListData Create(string name, DataType dataType) {
            ValueListData data = new ValueListData() { Name = name, DataType = dataType };

            switch (dataType) {
                case DataType.ShortText:
                    data.Values = new string[0];
                    break;
                case DataType.Number:
                    data.Values = new double[0];
                    break;
                default:
                    // Any other DataType throws, so no list is created without a matching array
                    // type.
                    throw new ArgumentOutOfRangeException("dataType");
            }
            return data;
        }

        #endregion

        #region 内部メソッド

        /// <summary>
        /// 編集確認。
        /// </summary>
        [Conditional("DEBUG")]
        void VerifyEdit() {
        }

        #endregion
    }
}
