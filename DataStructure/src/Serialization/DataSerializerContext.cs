/*
 * Wraps a BinaryEncoder for one read or write and runs cleanup delegates on Dispose, passing each
 * one whether Complete was called. A caller that disposes without Complete, for example after an
 * exception, signals failure to every delegate.
 */
using System;
using System.Collections.Generic;
using UtilitiesLib.IO;

namespace DataStructure.Serialization
{
    /// <summary>
    /// データ保存および読み込み時のコンテキスト。
    /// Usingで使うこと。
    /// </summary>
    /// <remarks>圧縮しかない。</remarks>
    public class DataSerializerContext : IDisposable
    {
        private List<Action<bool>> _disposingActionList = new List<Action<bool>>();
        private bool _isCompleted;
        public BinaryEncoder BinaryEncoder { get; private set; }

        /// <summary>
        /// データ保存および読み込み用のコンテキストを作成する。
        /// </summary>
        /// <param name="encoder">バイナリー読み書き用エンコーダ。</param>
        /// <param name="disposingAction">Dispose時に
        /// <para>正常終了時はtrue</para>
        /// <para>異常終了時はfalse</para>
        /// で実行されるデリゲート。</param>
        public DataSerializerContext(BinaryEncoder encoder, Action<bool> disposingAction)
        {
            this.BinaryEncoder = encoder;
            // A null delegate is ignored here, so a context can have no cleanup at all.
            if (disposingAction != null) this._disposingActionList.Add(disposingAction);
        }

        public void AddDisposingAction(Action<bool> disposingAction)
        {
            this._disposingActionList.Add(disposingAction);
        }

        /// <summary>
        /// 正常終了の処理。
        /// </summary>
        public void Complete()
        {
            this._isCompleted = true;
        }

        /// <summary>
        /// オブジェクト解放時。
        /// </summary>
        public void Dispose()
        {
            if (this._disposingActionList == null) return;
            // Delegates run in the order they were added. Clearing the list afterwards makes a
            // second Dispose do nothing; an AddDisposingAction call after Dispose would fail on
            // the null list.
            this._disposingActionList.ForEach(action => action.Invoke(this._isCompleted));
            this._disposingActionList = null;
        }
    }
}
