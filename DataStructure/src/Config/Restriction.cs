/*
 * Holds the limits of one edition and is built only through the static factories, since the
 * constructor is private. Each factory fills every limit in one SetValues call. SetOptions then
 * resets a Pro restriction to the Pro values and widens it by option flags, and OwnerChanged
 * blocks updates on a Standard one.
 */
using CommonData;

namespace DataStructure.Config
{
	/// <summary>データベースの制限</summary>
	public class Restriction
	{
		public bool IsStandard { get; private set; }//無料スタンダード版
		public bool IsPro => !this.IsStandard;//有料版

		/// <summary>全テーブルのレコードの合計数</summary>
		public int TotalRecordCount { get; private set; }

		/// <summary>階層当たりのフィールド数</summary>
		public int BandFieldCount { get; private set; }

		/// <summary>一つの子行テーブルのレコード数</summary>
		public int ChildRecordCount { get; private set; }

		/// <summary>着信当たりの折り返し電話数 == 着信可能数</summary>
		public int CtiPopupCount { get; private set; }

		/// <summary>登録時のパソコン以外のパソコンからデータベースの編集やレコードの編集ができるかどうか</summary>
		public bool CanUpdateData { get; private set; }

		/// <summary>テンプレート数</summary>
		public int OutputTemplateCount { get; private set; }

		Restriction() { }

		/// <summary>
		/// Standard: 3000 records in total, 50 fields per band, 100 child records, 100 CTI popups,
		/// 1 template, updates allowed.
		/// </summary>
		public static Restriction GetStandard() =>
			new Restriction().SetValues(true, 3000, 50, 100, 100, 1);

		public static Restriction GetPro() => new Restriction().InitPro();

		/// <summary>
		/// Not Standard, so IsPro is true and a later SetOptions call would reset it to the full
		/// Pro values.
		/// </summary>
		public static Restriction GetCtiConnector() =>
			new Restriction().SetValues(false, 0, 0, 0, int.MaxValue, 0, false);

		public static Restriction GetNoLimited()
		{
			// Pro limits with no cap on the total record count.
			var ret = GetPro();
			ret.TotalRecordCount = int.MaxValue;
			return ret;
		}

		Restriction InitPro() => SetValues(false, 100000, 500, 100, int.MaxValue, 50);

		Restriction SetValues(bool isStandard, int totalRecordCount, int bandFieldCount,
							  int childRecordCount, int ctiPopupCount, int outputTemplateCount,
							  bool canUpdateData = true)
		{
			this.IsStandard = isStandard;
			this.TotalRecordCount = totalRecordCount;
			this.BandFieldCount = bandFieldCount;
			this.ChildRecordCount = childRecordCount;
			this.CtiPopupCount = ctiPopupCount;
			this.OutputTemplateCount = outputTemplateCount; 
			this.CanUpdateData = canUpdateData;
			return this;
		}

		/// <summary>レコードのファイルを、別のサーバに持っていったときにやばいことがおこるのを防ぐ</summary>
		public void OwnerChanged()
		{
			if(this.IsStandard)
			{
				this.CanUpdateData = false; //一応チェック
			}
		}

		/// <summary>この制限クラスにオプションを適用する</summary>
		public void SetOptions(OptionArg[] validOptionArgs)
		{
			if(!this.IsPro)
				return;

			// Resets to the Pro defaults first, so options never build up across calls and any
			// earlier widening, including GetNoLimited's, is dropped. Example: DbRecordsMax turns
			// 100000 into 1000000.
			this.InitPro();

			if(validOptionArgs == null)
				return;

			foreach(var validOption in validOptionArgs)
			{
				OptionType type = validOption.Type;
				switch(type)
				{
					// Only CtiCountMax and DbRecordsMax are known; any other option throws
					// UnknownOptionException and stops at the first unknown one.
					case OptionType.CtiCountMax: this.CtiPopupCount = int.MaxValue; break;
					case OptionType.DbRecordsMax: this.TotalRecordCount = 1000000; break;
					default: throw new UnknownOptionException(type);
				}
			}
		}

		public enum Type
		{
			TotalRecordCount,
			BandFieldCount,
			ChildRecordCount,
			CtiPopupCount,//CTI着信可能数

			CanUpdateData,//登録時のパソコン以外のパソコンからデータベースの編集やレコードの編集ができるかどうか

			OutputTemplateCount,					 //テンプレート数
		}
	}
}
