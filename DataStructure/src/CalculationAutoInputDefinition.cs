/*
 * Wraps a formula compiled into a CalculationPack for the CalculationAutoInput expression type,
 * together with flags that say when the computed value is entered into a cell. The public
 * constructors build the pack from a database and the target cell's data type and multi-value
 * flag. The private constructor reuses an existing pack, so ConvertCalculationFormula can return a
 * new instance without changing this one. Content is a plain, settable form of the same two
 * settings: GetContent produces it, and the Content overload of Get turns it back into a
 * definition.
 */
using System;
using System.Collections.Generic;
using DataStructure.Calculation;
using DataStructure.Util;

namespace DataStructure
{
	public class CalculationAutoInputDefinition : IImmutable
	{
		/// <summary>
		/// Settable formula and timing pair with no pack; it carries no data type, so Get must be
		/// given one to rebuild a definition.
		/// </summary>
		public class Content
		{
			public string                     Formula     { get; set; }
			public CalculationAutoInputTiming InputTiming { get; set; }
		}

		/// <summary>
		/// Used by Get when the field has no auto-input definition yet: InitialValue and
		/// NewRecordEditing are set and ExistingRecordEditing is clear.
		/// </summary>
		private const CalculationAutoInputTiming DefaultInputTiming = CalculationAutoInputTiming.InitialValue | CalculationAutoInputTiming.NewRecordEditing;

		private readonly CalculationPack _calculationPack;

		public string                     Formula     { get { return _calculationPack.Formula; } }
		public CalculationAutoInputTiming InputTiming { get; }

		public CalculationAutoInputDefinition(
			string                    formula,
			CalculationAutoInputTiming inputTiming,
			IDatabase                 db,
			ICellValueType            cellValueType
		) : this(
			formula : formula,
			inputTiming : inputTiming,
			db : db,
			dataType : cellValueType.DataType,
			isMulti : cellValueType.IsMultiValue
		)
		{
		}

		public CalculationAutoInputDefinition(
			string                    formula,
			CalculationAutoInputTiming inputTiming,
			IDatabase                 db,
			DataType                  dataType,
			bool                      isMulti
		)
		{
			_calculationPack = new CalculationPack(db, ExpressionType.CalculationAutoInput, formula, dataType, isMulti);
			InputTiming = inputTiming;
		}

		private CalculationAutoInputDefinition(CalculationPack pack, CalculationAutoInputTiming inputTiming)
		{
			_calculationPack = pack;
			InputTiming = inputTiming;
		}
		
		public object CalculateCellValue(IRecord record, bool throwable)
		{
			return _calculationPack.CalculateCellValue(record, throwable, null, null);
		}

		/// <summary>
		/// Returns a new instance with the pack's converted formula and the same timing, leaving
		/// this instance as it is.
		/// </summary>
		public CalculationAutoInputDefinition ConvertCalculationFormula(IField field)
		{
			return new CalculationAutoInputDefinition(
				_calculationPack.ConvertCalculationFormula(field),
				InputTiming
			);
		}

		public static CalculationAutoInputDefinition Get(
			string formula,
			IField field,
			IDatabase db
		)
		{
			// A null or empty formula means no auto-input, so the result is null rather than a
			// definition with an empty formula.
			if (string.IsNullOrEmpty(formula)) return null;

			// Keeps the field's current timing when it already has a definition, so changing only
			// the formula does not reset the timing.
			var inputTime =
				field.CalculationAutoInput?.InputTiming ?? DefaultInputTiming;

			return new CalculationAutoInputDefinition(
				formula : formula,
				inputTiming : inputTime,
				db : db,
				dataType : field.DataType,
				isMulti : field.IsMultiValue
			);
		}

		public static CalculationAutoInputDefinition Get(
			Content content,
			IDatabase db,
			DataType dataType,
			bool isMulti
		)
		{
			if (content == null) return null;
			return new CalculationAutoInputDefinition(
				content.Formula,
				content.InputTiming,
				db,
				dataType,
				isMulti
			);
		}

		public Content GetContent()
		{
			return new Content
			{
				Formula     = Formula,
				InputTiming = InputTiming
			};
		}

		public string GetInputTimingText()
		{
			var texts = new List<string>();
			if (HasTiming(CalculationAutoInputTiming.InitialValue))
				texts.Add("初期値");
			if (HasTiming(CalculationAutoInputTiming.NewRecordEditing))
				texts.Add("新規レコード編集中");
			if (HasTiming(CalculationAutoInputTiming.ExistingRecordEditing))
				texts.Add("既存レコード編集中");
			// When no flag is set, this returns the label for manual timing instead of an empty
			// string.
			if (texts.Count <= 0)
				return "なし（手動でタイミング指定）";
			return string.Join(", ", texts);
		}

		/// <summary>
		/// True only when every bit of timing is set, so a combined flag such as DefaultInputTiming
		/// needs both of its bits.
		/// </summary>
		private bool HasTiming(CalculationAutoInputTiming timing)
			=> (InputTiming & timing) == timing;
	}
}
