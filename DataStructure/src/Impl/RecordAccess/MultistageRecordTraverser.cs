/*
 * Collects, per parameter index, the distinct cell values that records contribute across a tree of
 * RecordTraverser nodes, so that a caller-supplied action runs only for values that really change.
 * CreateUpdater hands the shared Traverser and AllParamList to an Updater, which owns two arrays
 * of hash sets: one for values being added and one for values being released. Set and Unset can be
 * called any number of times to accumulate values. Apply then cancels values present on both
 * sides, calls the action for indices with something left, and empties those sets for the next
 * round.
 */
namespace DataStructure.Impl.RecordAccess
{
    using System.Collections.Generic;
    using System.Linq;

    using UtilitiesLib;

    /// <summary>
    /// Record の多段構成でのアクセスを効率化するための RecordTraverser の再帰的な構成を利用したクラス
    /// </summary>
    /// <typeparam name="T">『フィールド・バンドの存在に依らない EmWithPosX 等』と『その組みが出現する順番の通し番号・このクラスで多段構成を作る前の RecordTraverser において出現した順番の通し番号』の Pair</typeparam>
    internal class MultistageRecordTraverser<T> where T : IMultistageRecordTraverserParam
   {
      #region プロパティ

      /// <summary>
      /// 木構造の根
      /// </summary>
      public RecordTraverser<T> Traverser { get; set; }

      /// <summary>
      /// 配列をリストに格納したデータ
      /// </summary>
      public List<T> AllParamList { get; } = new List<T>();

      #endregion

      #region メソッド

      /// <summary>
      /// Record の多段構成でのアクセスの更新を効率化するためのクラスのインスタンスを生成する。
      /// </summary>
      /// <param name="recordAction">レコードデータの更新で行う処理</param>
      /// <returns>Record の多段構成での更新を効率化するクラスの Updater としてのインスタンス。多段構成の概念が Board に存在しない場合は null を返す</returns>
      public IMultistageRecordUpdater CreateUpdater(System.Action<IRootRecord, T, HashSet<object>, HashSet<object>> recordAction)
      {
         // With no parameters there is nothing to track, so null is returned instead of an
         // updater.
         if (this.AllParamList.Count == 0) return null;

         return new Updater(this.Traverser, this.AllParamList, recordAction);
      }
      #endregion

      #region 入れ子クラス

      /// <summary>
      /// Record の多段構成でのアクセスを効率化するためのクラスのインスタンス
      /// </summary>
      private class Updater : IMultistageRecordUpdater
      {
         private readonly List<T> _allParamList;
         private readonly RecordTraverser<T> _traverser;
         private readonly System.Action<IRootRecord, T, HashSet<object>, HashSet<object>> _recordAction;

         /// <summary>
         /// 各配置要素における値を記録しておくためのフィールド
         /// </summary>
         private readonly HashSet<object>[] _setArray;

         /// <summary>
         /// 開放される配置要素における値を記録しておくためのフィールド
         /// </summary>
         private readonly HashSet<object>[] _unsetArray;

         #region コンストラクタ

         /// <summary>
         /// コンストラクタ
         /// </summary>
         /// <param name="traverser">引数で渡されたような機能を擁するために作る解体オブジェクトのインスタンスの根</param>
         /// <param name="allParamList">配列をリストに格納したデータ</param>
         /// <param name="recordAction">レコードデータの更新で行う処理</param>
         public Updater(RecordTraverser<T> traverser, List<T> allParamList, System.Action<IRootRecord, T, HashSet<object>, HashSet<object>> recordAction)
         {
            this._allParamList = allParamList;
            this._traverser = traverser;
            this._recordAction = recordAction;
            // Both arrays are sized by the parameter count, so every param.Index must lie in
            // 0..Count-1; a larger index throws in GatherValues and Apply.
            this._setArray = CreateHashSets(allParamList.Count);
            this._unsetArray = CreateHashSets(allParamList.Count);
         }

         /// <summary>
         /// HashSetの配列を作る
         /// </summary>
         /// <param name="count">配列の要素数</param>
         /// <returns>作った配列</returns>
         private static HashSet<object>[] CreateHashSets(int count)
         {
            var arr = new HashSet<object>[count];
            for (var i = 0; i < count; i++)
            {
               arr[i] = new HashSet<object>();
            }
            return arr;
         }
         #endregion

         /// <summary>
         /// 値の予約
         /// </summary>
         /// <param name="record">値を予約したいレコード</param>
         public void Set(IRootRecord record)
         {
            // Walks the record and every nested child record, adding values into the set array;
            // because hash sets drop duplicates, a value seen in several child records is held
            // once.
            this._traverser.Traverse<HashSet<object>[]>(record, GatherValues, this._setArray);
         }

         /// <summary>
         /// 値の解放の予約
         /// </summary>
         /// <param name="record">値を解放したいレコード</param>
         public void Unset(IRootRecord record)
         {
            // Same walk as Set but into the release array; Set and Unset calls can be mixed before
            // a single Apply.
            this._traverser.Traverse<HashSet<object>[]>(record, GatherValues, this._unsetArray);
         }

         /// <summary>
         /// レコードデータの更新で行う処理
         /// </summary>
         /// <param name="record">レコード</param>
         /// <param name="param">フィールド・バンドの存在に依らない EmWithPosX 等とその組みが出現する順番の通し番号との Pair</param>
         /// <param name="valueSetArr">値を予約する HashSet の配列</param>
         private static void GatherValues(IRecord record, T param, HashSet<object>[] valueSetArr)
         {
            FieldId fieldId = param.FieldId;
            object value = record.GetCell(fieldId, false);

            // A null cell adds nothing for this parameter.
            if (value == null) return;
            var index = param.Index;

            // data, emi 列用
            if (param.IsMultiValue)
            {
               // For multi-value parameters the cell is treated as an array and each non-null
               // element is recorded separately, e.g. a cell holding [x, null, y] adds x and y.
               foreach (var item in value as System.Array)
               {
                  if (item != null) valueSetArr[index].Add(item);
               }
            }
            else
            {
               valueSetArr[index].Add(value);
            }
         }

         /// <summary>
         /// 予約した値の記入
         /// </summary>
         /// <param name="record">値を新規作成または更新するレコード</param>
         public void Apply(IRootRecord record)
         {
            foreach (var param in this._allParamList)
            {
               var index = param.Index;
               var setSet = this._setArray[index];
               var unsetSet = this._unsetArray[index];

               // A result of 0 means both sets are empty, so the index is skipped without calling
               // the action. The smaller set never has more elements than the larger, and each
               // match removes one element from each set, so when the larger set is empty the
               // smaller one is too.
               if (Setoff(setSet, unsetSet) != 0)
               {
                  this._recordAction(record, param, setSet, unsetSet);
                  // The same HashSet instances are reused across rounds, so the action sees them
                  // emptied after it returns.
                  setSet.Clear();
                  unsetSet.Clear();
               }
            }
         }

         /// <summary>
         /// 2 つのセットを相殺し、余った要素数の個数を返す
         /// 殺しあう値が無い場合は、引数で与えたセットの要素数と等しい数が返る
         /// </summary>
         /// <param name="set1">積集合作成対象の集合</param>
         /// <param name="set2">積集合作成対象の集合</param>
         /// <returns>積集合を作成した結果残った要素(より多い方)の Count</returns>
         private static int Setoff(HashSet<object> set1, HashSet<object> set2)
         {
            var shorter = set1;
            var longer = set2;
            // Iterating the smaller set keeps the work proportional to its size.
            if (shorter.Count > longer.Count)
            {
               shorter = set2;
               longer = set1;
            }

            // ToArray snapshots the smaller set so it can be modified inside the loop. Example:
            // set {a,b,c}, unset {b,d}: b is removed from both, leaving set {a,c} and unset {d},
            // and 2 is returned.
            foreach (var item in shorter.ToArray())
            {
               if (longer.Remove(item))
               {
                  shorter.Remove(item);
               }
            }

            // Only the larger side's remainder is counted; the smaller side may still hold
            // leftovers, such as d above, which the action still receives.
            return longer.Count;
         }
      }
      #endregion
   }
}
