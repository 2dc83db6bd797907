/*
 * Raised by Restriction.SetOptions for an option type it does not handle; the message appends the
 * type name.
 */
using CommonData;
using System;

namespace DataStructure.Config
{
	public class UnknownOptionException : Exception
	{
		public UnknownOptionException(OptionType type) : base("未知のオプション：" + type) { }
	}
}
