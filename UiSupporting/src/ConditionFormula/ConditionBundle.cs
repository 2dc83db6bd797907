/*
 * Holds a record condition either as a simple field comparison or as a free formula, and evaluates
 * records through a CalculationPack. With a SimpleCondition and a band, FormulaMaker rebuilds the
 * pack lazily whenever the database's schema age has grown since the last build; otherwise the
 * pack passed in is used as it is. Create and GetContent convert to and from the stored form,
 * which keeps the formula only when there is no simple condition.
 */
using CommonData;
using DataStructure;
using DataStructure.Calculation;
using DataStructure.Conversion;
using DataStructure.Impl;
using DataStructure.Util;

namespace UiSupporting.ConditionFormula
{
	public class ConditionBundle
	{
		//
		// プロパティ群
		//
		public SimpleCondition SimpleCondition { get; }
		public bool IsSimple => SimpleCondition != null;

		//
		// 変数群
		//
		private readonly IDatabase _db;
		private readonly IBand _band;
		/// <summary>
		/// Schema age at the last rebuild from the simple condition; starting at -1 makes the first
		/// access rebuild whenever the current age is 0 or more.
		/// </summary>
		private long _schemaAge = -1L;
		private CalculationPack _calculationPack;

		private CalculationPack CalculationPack
		{
			get
			{
				SimpleConditionToCalculationPack();
				return _calculationPack;
			}
		}

		//
		// コンストラクタ
		//
		public ConditionBundle(
			IDatabase db, CalculationPack calculationPack,
			SimpleCondition simpleCondition, IBand band)
		{
			_db = db;
			_band = band;
			_calculationPack = calculationPack;
			SimpleCondition = simpleCondition;
		}

		//
		// パブリック関数群
		//
		public static ConditionBundle Create(
			ConditionBundleContent content, TableId tableId, IdCreator idCreator, IBand band)
		{
			if (content == null) { return null; }

			SimpleCondition simpleCondition =
				SimpleCondition.Create(content.SimpleCondition, tableId, idCreator);
			// A formula pack is made here only when there is no simple condition; otherwise the
			// pack is built from the simple condition on first use.
			CalculationPack calculationPack = simpleCondition == null ?
				GetCalculationPack(idCreator.Db, content.Formula) : null;

			return new ConditionBundle(
				idCreator.Db, calculationPack, simpleCondition, band);
		}

		public ConditionBundleContent GetContent()
		{
			ConditionBundleContent content = new ConditionBundleContent
			{
				Formula = (SimpleCondition == null) ? GetSavingFormula() : null,
				SimpleCondition = SimpleCondition?.GetContent(_band?.GetTable()),
			};

			return content;
		}

		public static CalculationPack GetCalculationPack(IDatabase db, string savingFormula)
		{
			return new CalculationPack(db, ExpressionType.Conditions, savingFormula);
		}

		public bool? IsConditionMatch(IRecord record)
		{
			return GetBool(CalculationPack?.CalculateCellValue(record, false));
		}

		private static bool? GetBool(object obj)
		{
			switch (obj)
			{
				case bool v:
					return v;
				// An array is true if any element is true, scanning in order; a non-bool element
				// met before any true one makes the result null, and an empty or all-false array
				// is false. For example {false, true} gives true and {false, 1} gives null.
				case System.Array v:
					foreach (object element in v)
					{
						bool? b = GetBool(element);
						if (b == null)
						{
							return null;
						}

						if (b == true)
						{
							return true;
						}
					}

					return false;

				default:
					return null;
			}
		}

		public string GetDisplayText(IBand band)
		{
			if (band == null)
			{
				return null;
			}

			string formula = GetDisplayFormulaText(band);
			if (formula == null)
			{
				return null;
			}

			// A simple condition whose field the band no longer has yields null, even though a
			// formula exists.
			if (IsSimple)
			{
				SimpleCondition simpleCondition = SimpleCondition;
				IField field = band.GetField(simpleCondition.FieldId);
				if (field != null)
				{
					string valueText = GetValueText(simpleCondition.Value, field);
					return $"{field.Name}が{valueText}{simpleCondition.GetCompareTypeName()}";
				}
			}
			else
			{
				return $"計算式：{formula}";
			}

			return null;
		}

		private static string GetValueText(object value, IField field)
		{
			if (value == null)
			{
				return "空白";
			}

			object singleDisplayValue = (value is string) ? value :
				CellValueFormatter.ToStringSingle(value, field);
			return $"「{singleDisplayValue}」" + ((field.IsLink()) ? "レコード" : null);
		}

		private string GetDisplayFormulaText(IBand band)
		{
			return CalculationPack?.GetDisplayFormula(band);
		}

		public string GetSavingFormula()
		{
			return CalculationPack?.Formula;
		}

		public override string ToString()
		{
			return CalculationPack?.Formula ?? "error";
		}

		private void SimpleConditionToCalculationPack()
		{
			if ((SimpleCondition == null) || (_band == null))
			{
				return;
			}

			long schemaAge = _db.GetAllSchemaAge();
			if (_schemaAge < schemaAge)
			{
				FormulaMaker formulaMaker = new FormulaMaker(_band);
				string formulaString = formulaMaker.Make(SimpleCondition);
				if (formulaString != null)
				{
					_calculationPack = GetCalculationPack(_db, formulaString);
				}
				else
				{
					_calculationPack = null;
				}

				// The age is recorded even when FormulaMaker returns null and the pack is cleared,
				// so no retry happens until the schema age rises again.
				_schemaAge = schemaAge;
			}
		}
	}
}
