/*
 * Wraps a single ShareSpaceResult, fixed at construction and read-only afterwards, for passing as
 * event data.
 */
using System;
using WebApiCommon.ShareSpace;

namespace Main.DbShare
{
	/// <summary>
	/// 共有スペースの追加、更新、削除の結果を表すイベント引数
	/// </summary>
	public class ShareSpaceResultEventArgs : EventArgs
	{
		public ShareSpaceResult Result { get; }

		public ShareSpaceResultEventArgs( ShareSpaceResult result )
		{
			Result = result;
		}
	}
}
