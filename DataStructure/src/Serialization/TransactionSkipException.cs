/*
 * Thrown by EndInvoke and caught by ReadTransaction to mark the transaction being read as skipped.
 */
using System;

namespace DataStructure.Serialization
{
	/// <summary>偶数トランザクションをスキップするための例外</summary>
	public class TransactionSkipException:Exception
	{
		public TransactionSkipException() : base()
		{

		}
	}
}
