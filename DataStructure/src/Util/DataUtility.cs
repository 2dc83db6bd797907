/*
 * Helpers for cell values: building per-value actions for single- and multi-value cells, parsing
 * typed text into numbers and dates, and copying arrays, lists and dictionaries element by
 * element. Copies go through Duplicate, which decides per element whether to share it, clone it or
 * let the object duplicate itself.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UtilitiesLib.Basic;

namespace DataStructure.Util {

    public static class DataUtility {

        #region CreateCellValueAction

        /// <summary>
        /// セルの値の処理を定義するヘルパーメソッドです。
        /// null の場合は異常時の処理、配列型の場合はすべてに対して actionForNotNull 、それ以外は actionForNotNull を実行する Action を返します。
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="isMultiValue"></param>
        /// <param name="actionForNotNull"></param>
        /// <returns></returns>
        public static Action<object> CreateCellValueAction<T>(bool isMultiValue, Action<T> actionForNotNull) {
            // For a multi-value cell the value is taken as an Array and actionForNotNull runs once
            // per non-null element; a null cell runs nothing in either mode. Each value is cast to
            // T, so an element of another type throws InvalidCastException.
            if (isMultiValue) {
                return (val) => {
                    if (val == null) {
                        return;
                    }
                    foreach (var v in val as Array) {
                        if (v != null) {
                            actionForNotNull((T)v);
                        }
                    }
                };
            }
            return (val) => {
                if (val == null) {
                    return;
                }
                actionForNotNull((T)val);
            };
        }
        #endregion

        public static bool Convert(string str, out double ret, ICellValueFormat cellValueFormat = null) {
            if (str == null) {
                ret = 0.0;
                return false;
            }

            //全角文字を半角文字に変換し、前後のスペースを除去
            str = StringUtility.ToHankaku(str).Trim();

            if (str.Length == 0) {
                ret = 0.0;
                return false;
            }

            //後ろにつけられたパーセント記号は取る
            bool isPercent;
            // Only a percent sign at the very end, after trimming, is recognized.
            if (str[str.Length - 1] == '%') {
                str = str.Substring(0, str.Length - 1);
                isPercent = true;
            } else {
                isPercent = false;
            }


            //先頭に通貨記号があってもパース出来るようにする
            string stringXlFormat;
            stringXlFormat = cellValueFormat?.CustomNumberFormat?.PrefixSymbol;
            // A prefix symbol from the cell's number format takes priority; only when it is absent
            // or not matched is a single leading character from CurrencySymbols dropped.
            if (stringXlFormat != null && str.StartsWith(stringXlFormat)) {
                str = str.Substring(stringXlFormat.Length);
            } else if (str.Length > 0) {
                var c = str[0];
                if (CurrencySymbols.Contains(c)) {
                    str = str.Substring(1);
                }
            }

            //double型に変換
            if (double.TryParse(str, out ret)) {
                // NaN and infinity count as failures. Example: "$12.5%" loses the % and the $,
                // parses to 12.5 and returns true with 0.125.
                if (double.IsNaN(ret) == false && double.IsInfinity(ret) == false) {
                    //%の場合はdouble型に変換する際に1/100する
                    if (isPercent) {
                        ret = ret / 100;
                    }
                    return true;
                }
            }
            return false;
        }

        public static bool Convert(string str, out DateTime ret) {
            if (str == null) {
                ret = DateTime.MinValue;
                return false;
            }
            // Wide characters are narrowed under the Japanese locale id before DateTime.TryParse,
            // which parses with the current culture.
            str = Microsoft.VisualBasic.Strings.StrConv(str, Microsoft.VisualBasic.VbStrConv.Narrow, LcidJapanese);
            return DateTime.TryParse(str, out ret);
        }

        public static T[] DuplicateArray<T>(this T[] arr, object context = null) {
            if (arr == null) return null;
            // Clone gives a new array holding the same elements, which the loop then replaces with
            // their duplicates, leaving the source untouched.
            arr = (T[])arr.Clone();
            for (int i = 0; i < arr.Length; i++) {
                var item = arr[i];
                arr[i] = (T)Duplicate(item, context);
            }
            return arr;
        }

        public static List<T> DuplicateList<T>(this List<T> list, object context = null) {
            if (list == null) return null;

            list = new List<T>(list);
            for (int i = 0; i < list.Count; i++) {
                var item = list[i];
                list[i] = (T)Duplicate(item, context);
            }
            return list;
        }

        public static Dictionary<TKey, TValue> DuplicateDictionary<TKey, TValue>(this Dictionary<TKey, TValue> dic, object context = null) {
            if (dic == null) return null;

            // The copy uses the default key comparer, not the source's; Add throws
            // ArgumentException if two duplicated keys compare equal.
            var ret = new Dictionary<TKey, TValue>(dic.Count);
            foreach (var kv in dic) {
                var k = (TKey)Duplicate(kv.Key, context);
                var v = (TValue)Duplicate(kv.Value, context);
                ret.Add(k, v);
            }
            return ret;
        }

        public static T Clone<T>(T obj) where T : class, ICloneable {
            if (obj == null) return null;
            return (T)obj.Clone();
        }
        private static object Duplicate(object obj, object context) {
            if (obj == null) return null;
            // Order matters: IImmutable is checked first, so an immutable object is shared even if
            // it also implements IDuplicatable or ICloneable.
            if (obj is IImmutable) return obj;
            var type = obj.GetType();
            if (type.IsPrimitive) return obj;
            // Arrays are cloned shallowly, so their elements stay shared with the source, unlike
            // in DuplicateArray.
            if (type.IsArray) return (obj as Array).Clone();
            if (type == typeof(DateTime)) return (DateTime)obj;

            var duplicatable = obj as IDuplicatable;
            if (duplicatable != null) {
                return duplicatable.Duplicate(context);
            }

            var cloneable = obj as ICloneable;
            if (cloneable != null) return cloneable.Clone();
            // INullDuplicable objects become null in the copy; any other type reaching this point
            // throws NotImplementedException.
            if (obj is INullDuplicable) return null;

            throw new NotImplementedException("DataUtility.Duplicate()");
        }

        [Conditional("DEBUG")]
        static void VerifyImutableType(Type type) {
        }

        [Conditional("DEBUG")]
        public static void VerifyImutableValue(object value) {
        }

        public const int LcidJapanese = 0x0411; // VB では &H411 と16進数で記述されているが、10進なら1041。
        /// <summary>
        /// Only the first character of the text is compared against these.
        /// </summary>
        public static readonly char[] CurrencySymbols = new[] { '\\', '$', '€', '￡' };
    }
}
