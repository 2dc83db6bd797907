/*
 * Base class for undo/redo content objects: SetContext stores one SharedContext and passes it down
 * to child content through TraverseSettingContext, and AddAction forwards undo/redo actions to
 * that stored context.
 */
using System;

namespace DataStructure.Serialization
{
    /// <summary>
    /// Database、Table、Fieldにおける、undo/redo用コンテンツの共通基底クラス。
    /// </summary>
    public abstract class ActionContent
    {
        private SharedContext _context;

        protected ActionContent()
        {
        }

        /// <summary>
        /// undo/redo用コンテンツが保持する下位コンテンツに実体を設定し、
        /// undo/redo用コンテンツが作成しうる下位コンテンツを登録する。
        /// </summary>
        public void SetContext(SharedContext context)
        {
            this._context = context;
            this.TraverseSettingContext(context);
        }

        /// <summary>
        /// undo/redo時に実行すべき処理を登録する。
        /// </summary>
        public void AddAction(Action<IDatabase> action)
        {
            // _context is only assigned in SetContext, so SetContext must run first; the action is
            // stored in the shared context, not in this object.
            this._context.AddAction(action);
        }

        /// <summary>
        /// 子要素のSetContextを呼び出す。
        /// </summary>
        protected abstract void TraverseSettingContext(SharedContext context);
    }
}
