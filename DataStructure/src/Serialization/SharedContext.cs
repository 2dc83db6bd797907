#nullable enable
using System;
using System.Collections.Generic;

namespace DataStructure.Serialization
{
	/// <summary>
	/// API リクエスト内で共有するコンテキスト情報を格納するクラスです。
	/// </summary>
	public class SharedContext
	{
		/// <summary>
		/// Actions are kept in the order they were added and run in that order.
		/// </summary>
		private readonly List<Action<IDatabase>> _actionList = new List<Action<IDatabase>>();

		/// <summary>
		/// 後で実行するアクションを追加します。
		/// </summary>
		/// <param name="action">追加するアクションを指定してください。</param>
		public void AddAction(Action<IDatabase> action)
		{
			_actionList.Add(action);
		}

		/// <summary>
		/// 追加されたアクションを順に実行し、一覧を空にします。
		/// </summary>
		/// <param name="db">アクションに渡すIDatabaseを指定してください。</param>
		public void PerformActions(IDatabase db)
		{
			// Runs after all contents are set, so an action can look up tables that were created
			// later in the same request.
			foreach (var action in _actionList)
			{
				action.Invoke(db);
			}
			// Cleared after the run so a second call does not repeat the actions.
			_actionList.Clear();
		}
	}
}
