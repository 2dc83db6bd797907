/*
 * Immutable event data describing a database error.
 */
using System;

using WebApiCommon.Db;

namespace DataStructure
{
	public class DbErrorEventArg
	{
		public string						Message			{ get; }
		public bool							ShouldExit		{ get; }
		public bool							IsDbDeleted		{ get; }
		public bool							IsRestoration	{ get; }
		public DbResponseOption				ResponseOption	{ get; }

		public DbErrorEventArg( string msg, Boolean isFatal, bool isDbDeleted, bool isRestoration, DbResponseOption responseOption )
		{
			Message			= msg;
			// ShouldExit is true if any of the three flags is set, e.g. a deleted database with
			// isFatal false still asks to exit.
			ShouldExit		= isFatal | isDbDeleted | isRestoration;
			IsDbDeleted		= isDbDeleted;
			IsRestoration	= isRestoration;
			ResponseOption	= responseOption;
		}
	}
}
