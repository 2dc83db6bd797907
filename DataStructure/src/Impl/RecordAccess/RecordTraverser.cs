namespace DataStructure.Impl.RecordAccess
{
   using System.Collections.Generic;

   /// <summary>
   /// Record へのアクセスを操作するクラス
   /// </summary>
   /// <typeparam name="T">同じ Band に属するフィールドすべてに対して行う処理を記したクラスのインスタンス</typeparam>
   internal class RecordTraverser<T>
   {
      #region プロパティ

      /// <summary>
      /// 属する Band ID を取得する
      /// </summary>
      public BandId BandId { get; }

      /// <summary>
      /// 同じ Band に属するフィールドすべてに対して行う処理を記したクラスのインスタンスのリストを取得する
      /// </summary>
      public IList<T> List { get; }

      /// <summary>
      /// Band に属する各フィールドへのアクセスを操作するインスタンスに格納する物理的な木構造で親子関係にある人の子供世代にあたるフィールドのアクセスを管理するもの
      /// </summary>
      public RecordTraverser<T>[] Children { get; }

      #endregion

      #region コンストラクタ

      /// <summary>
      /// コンストラクタ
      /// </summary>
      /// <param name="bandId">属する Band ID</param>
      /// <param name="list">同じ Band に属するフィールドすべてに対して行う処理を記したクラスのインスタンスのリスト</param>
      /// <param name="children">Band に属する各フィールドへのアクセスを操作するインスタンスに格納する物理的な木構造で親子関係にある人の子供世代にあたるフィールドのアクセスを管理するもの</param>
      public RecordTraverser(BandId bandId, IList<T> list, RecordTraverser<T>[] children)
      {
         this.BandId = bandId;
         this.List = list;
         this.Children = children;
      }

      #endregion

      #region メソッド

      /// <summary>
      /// Band に属する各フィールドのレコードをたどる。
      /// </summary>
      /// <param name="record">レコード</param>
      /// <param name="callback">同じ Band に属するフィールドすべてに対して行う処理を記したクラスのインスタンス</param>
      public void Traverse(IRecord record, System.Action<IRecord, T> callback)
      {
         // A null record ends this branch quietly, so a child table may return null records.
         if (record == null) return;

         foreach (var item in this.List)
         {
            callback(record, item);
         }

         // Fields of this band are visited first, then each child band's records in table order,
         // depth-first. Children must not be null because foreach would throw on it.
         foreach (var childTraverser in this.Children)
         {
            var childTable = record.GetChildTable(childTraverser.BandId);
            // A missing child table is skipped, not treated as an error.
            if (childTable != null)
            {
               // The count is read once before the loop, so records added to the child table
               // during the walk are not visited.
               for (int i = 0, n = childTable.GetRecordCount(); i < n; ++i)
               {
                  var childRecord = childTable.GetRecord(i);
                  childTraverser.Traverse(childRecord, callback);
               }
            } 
         }
      }

      /// <summary>
      /// Band に属する各フィールドのレコードをたどる。
      /// </summary>
      /// <typeparam name="TContext">その場で定義して使い捨てるクラスを含む任意のデータ型</typeparam>
      /// <param name="record">レコード</param>
      /// <param name="callback">同じ Band に属するフィールドすべてに対して行う処理を記したクラスのインスタンス</param>
      /// <param name="context">任意の文脈のデータ</param>
      public void Traverse<TContext>(IRecord record, System.Action<IRecord, T, TContext> callback, TContext context)
      {
         // This is the same walk as the overload above, with the context passed unchanged to every
         // callback at every depth.
         if (record == null) return;

         foreach (var item in this.List)
         {
            callback(record, item, context);
         }

         foreach (var childTraverser in this.Children)
         {
            var childTable = record.GetChildTable(childTraverser.BandId);
            if (childTable != null)
            {
               for (int i = 0, n = childTable.GetRecordCount(); i < n; ++i)
               {
                  var childRecord = childTable.GetRecord(i);
                  childTraverser.Traverse(childRecord, callback, context);
               }
            }
         }
      }

      #endregion
   }
}
