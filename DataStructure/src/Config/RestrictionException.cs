/*
 * Builds a restriction-violation message from the kind of limit that was hit. An upgrade hint is
 * appended when the given restriction's limit is below the Pro edition's, and HasAdvancedInfo
 * later detects the hint by searching the message.
 */
using System;

namespace DataStructure.Config
{
	public class RestrictionException : DataStructureException
	{
		const string AdvancedInfo = "PRO版にアップグレードして下さい。";

		public RestrictionException(Restriction restriction, Restriction.Type type)
			: base(GetMessage(restriction, type))
		{
			this.Restriction = restriction;
			this.RestrictionType = type;
		}

		public Restriction Restriction { get; private set; }
		public Restriction.Type RestrictionType { get; private set; }

		/// <summary>メッセージに「アドバンス情報」が含まれるか</summary>
		public bool HasAdvancedInfo => this.Message.Contains(AdvancedInfo);

		public override Kind ExceptionKind => Kind.Restriction;

		static string GetMessage(Restriction restriction, Restriction.Type type)
		{
			Restriction pro = Restriction.GetPro();

			switch(type)
			{
				case Restriction.Type.TotalRecordCount:
					return "データベース内のレコード数が多すぎます。"
						+ GetAdvancedMessage(restriction.TotalRecordCount < pro.TotalRecordCount, "不要なレコードを削除するか、");

				case Restriction.Type.BandFieldCount:
					return "階層当たりのフィールド数が多すぎます。"
						+ GetAdvancedMessage(restriction.BandFieldCount < pro.BandFieldCount, "フィールドを削除するか、");

				case Restriction.Type.ChildRecordCount:
					return "子行の数が多すぎます。"
						+ GetAdvancedMessage(restriction.ChildRecordCount < pro.ChildRecordCount, "子行の数を減らすか、");

				case Restriction.Type.CtiPopupCount:
					return "今月の着信可能数を超えました。"
						+ GetAdvancedMessage(restriction.CtiPopupCount < pro.CtiPopupCount, "来月まで待つか、");

				case Restriction.Type.CanUpdateData:
					return "このデータベースを作成したパソコンでしか変更は出来ません。"
						+ GetAdvancedMessage(true, "元のパソコンを使うか、");

				case Restriction.Type.OutputTemplateCount:
					return "登録されたテンプレート数が多すぎます。"
						+ GetAdvancedMessage(restriction.OutputTemplateCount < pro.OutputTemplateCount, "不要なテンプレートを削除するか、");

				default: throw new ArgumentOutOfRangeException(nameof(type));
			}
		}

		static string GetAdvancedMessage(bool enable, string subMsg)
		{
			if(!enable)
				return null;

			return string.Format("\n{0}{1}", subMsg, AdvancedInfo);
		}
	}
}
