using System;
using DataStructure;
using DataStructure.Config;
using DataStructure.EditLock;
using WebApiCommon.Db;

namespace UiSupporting {
	/// <summary>
	/// Outcome of an edit, lock or commit: success, cancel or an error with its message.
	/// </summary>
	public class EditingResult {
		private enum Kind {
			Success,
			Cancel,
			Error,
		}

		private readonly Kind _kind;
		private readonly string _message;

		public bool IsSuccess => _kind == Kind.Success;
		public bool IsCancel => _kind == Kind.Cancel;
		public bool IsError => _kind == Kind.Error;

		/// <summary>The edit lock was refused (by this client or by the server).</summary>
		public bool IsLockFailed { get; private set; }

		public Exception Exception { get; private set; }

		/// <summary>Who holds the lock, when the server refused it.</summary>
		public LockerInfo LockerInfo { get; private set; }

		public DbResponseOption ResponseOption { get; private set; }

		public RestrictionException RestrictionError => Exception as RestrictionException;

		private EditingResult(Kind kind, string message = null, Exception exception = null) {
			_kind = kind;
			_message = message;
			Exception = exception;
		}

		public string GetMessage() {
			return _message ?? Exception?.Message ?? (IsCancel ? "キャンセルしました。" : "");
		}

		/// <summary>
		/// The field the error points at (from an exception that names a cell), or null.
		/// </summary>
		public IField GetField() {
			if (!(Exception is ICellIndicator cellIndicator) || cellIndicator.Record == null) {
				return null;
			}
			return cellIndicator.Record.Band.GetField(cellIndicator.FieldId);
		}

		public override string ToString() {
			return _kind + (IsSuccess ? "" : ": " + GetMessage());
		}

		// ----------------------------------------------------------------------

		public static EditingResult Success() => new EditingResult(Kind.Success);

		public static EditingResult Cancel() => new EditingResult(Kind.Cancel);

		public static EditingResult CreateError(string message, Exception exception = null) =>
			new EditingResult(Kind.Error, message, exception);

		public static EditingResult Editing() => CreateError("編集中です。編集を確定またはキャンセルしてから実行して下さい。");

		public static EditingResult Locking() => CreateError("編集の準備中です。しばらくしてから再度実行して下さい。");

		public static EditingResult Commiting() => CreateError("確定処理中です。しばらくしてから再度実行して下さい。");

		public static EditingResult Deleted() => CreateError("レコードは削除されています。");

		public static EditingResult NotPermitted() => CreateError("アクセス権がありません。");

		public static EditingResult NotAllowManualInput() => CreateError("このフィールドには手入力できません。");

		/// <summary>
		/// For a lock request that the client refused (EditLockAsync returned null): either the data
		/// can't be changed on this PC (a restriction), or another window of this client edits it.
		/// </summary>
		public static EditingResult ClientContentionOrRestriction(IDatabase db) {
			if (db != null && !db.Restriction.CanUpdateData) {
				var exception = new RestrictionException(db.Restriction, Restriction.Type.CanUpdateData);
				return new EditingResult(Kind.Error, exception.Message, exception) { IsLockFailed = true };
			}
			return new EditingResult(Kind.Error, "他の画面で編集中です。") { IsLockFailed = true };
		}

		public static EditingResult ServerLockError(LockResult lockResult) {
			string message = string.IsNullOrEmpty(lockResult.ErrorMessage) ? "他のユーザーが編集中です。" : lockResult.ErrorMessage;
			return new EditingResult(Kind.Error, message) {
				IsLockFailed = true,
				LockerInfo = new LockerInfo(lockResult),
			};
		}

		public static EditingResult CommitError(ITransaction transaction) {
			string message = string.IsNullOrEmpty(transaction.CommitErrorMessage) ? "データの確定に失敗しました。" : transaction.CommitErrorMessage;
			return new EditingResult(Kind.Error, message) { ResponseOption = transaction.ResponseOption };
		}

		/// <summary>
		/// Checks the transaction's contents; a failed check gives an error carrying the exception.
		/// </summary>
		public static EditingResult CheckTransaction(ITransaction transaction) {
			try {
				transaction.Check();
				return Success();
			}
			catch (DataStructureException e) {
				return CreateError(e.Message, e);
			}
		}
	}
}
