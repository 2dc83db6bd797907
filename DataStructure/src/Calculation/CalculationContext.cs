/*
 * Carries the record a calculation runs for, an optional clock source and optional output-scene
 * details; the database is always reached through the record.
 */
using DataStructure.Impl;

namespace DataStructure.Calculation
{
	public class CalculationContext
	{
		public IRecord Record { get; }
		public IDatabase Db => this.Record.GetDatabase();
		public INowGetter NowGetter { get; }
		public CalculationContextInfo Info { get; } // 要素数が増加したときはクラスを作ることにした

		public CalculationContext(IRecord record, INowGetter nowGetter = null, CalculationContextInfo info = null)
		{
			this.Record = record;
			this.NowGetter = nowGetter;
			this.Info = info;
		}

		public bool IsEditing()
		{
			if(this.Record == null)
				return false;//とりあえず

			// Editing means the root record, fetched with GetRootRecord(true), is not bound yet; a
			// missing record counts as not editing.
			return !this.Record.GetRootRecord(true).IsBound();
		}
	}

	/// <summary>出力シーンで使う追加情報</summary>
	public class CalculationContextInfo
	{
		public string TemplateName { get; set; }

		/// <summary>出力するレコードの現在の行番号(順番)。1始まり</summary>
		public int OutputRecordNo { get; set; }

		/// <summary>出力するレコードの件数</summary>
		public int OutputRecordCount {get;set; }
	}
}
