/*
 * Holds one field's auto-input choice while it is being edited: an initial value or initial kind,
 * a calculation formula, or an auto-number increment. The constructor copies these from the field,
 * a dialog can change them, and SetTo writes them back to a field. ToString builds a one-line
 * summary and checks the choices in a fixed order, so the first one that is set decides the text.
 * Any database read, such as a record caption or the display form of a formula, runs inside an
 * access lock on the database passed to the constructor.
 */
using System;
using CommonData;
using DataStructure;
using DataStructure.Calculation;
using Main.FieldDefinition.Calculation;

namespace Main.FieldDefinition.AutoInput
{
	public partial class AutoInputSetting
	{
		/// <summary>
		/// Kept so that LinkTableId, which is used for record caption lookups, follows the field's
		/// link definition.
		/// </summary>
		private readonly LinkFieldInfo _linkInfo;
		private readonly IDatabase _db;

		public object InitialValue { get; set; }
		public ValueKind InitialKind { get; set; }
		public double? AutoNumberIncremental { get; set; }
		public DataType DataType { get; }
		public ValueListId ValueListId { get; }
		public TableId LinkTableId => _linkInfo.LinkTableId;
		/// <summary>
		/// True only for table-link fields whose link table id is empty.
		/// </summary>
		public bool IsInvalidLink => DataType == DataType.TableLink && LinkTableId.IsEmpty;
		public FormulaSetting FormulaSetting { get; }

		public bool SupportsCalculationAutoInput => DataTypeDefines.SupportsCalculationAutoInput(DataType);
		public bool SupportsAutoNumber => DataTypeDefines.SupportsAutoNumber(DataType);

		/// <summary>
		/// Takes a snapshot of the field's settings. AutoNumberIncremental is null when the field
		/// has no auto-number definition.
		/// </summary>
		public AutoInputSetting(IField field, FormulaSetting autoInputFormulaSetting, IDatabase db)
		{
			this.InitialValue = field.InitialValue;
			this.InitialKind = field.InitialKind;
			this.FormulaSetting = autoInputFormulaSetting;
			this.AutoNumberIncremental = field.AutoNumber?.Incremental;
			this.DataType = field.DataType;
			this.ValueListId = field.ValueListId;
			this._linkInfo = field.LinkInfo;
			this._db = db;
		}

		/// <summary>
		/// Writes the settings back using the database passed in, not the one held in _db. A null
		/// or empty formula clears CalculationAutoInput. The auto-number definition is built from
		/// the increment together with the field's current definition.
		/// </summary>
		public void SetTo(IField field, IDatabase db)
		{
			var formula = GetAutoInputFormula(ExpressionFormat.Save);

			field.InitialValue = this.InitialValue;
			field.InitialKind = this.InitialKind;

			field.CalculationAutoInput = string.IsNullOrEmpty(formula) ? null : CalculationAutoInputDefinition.Get(formula, field, db);
			field.AutoNumber = AutoNumberDefinition.Get(this.AutoNumberIncremental, field.AutoNumber, db);
		}

		public string GetAutoInputFormula(ExpressionFormat format)
		{
			// Returns null when the formula setting has no expression result.
			return FormulaSetting.ExpressionResult?.GetExpression(format);
		}

		/// <summary>
		/// Checks in this order: initial value, initial kind, formula, auto-number. It returns an
		/// empty string when none is set.
		/// </summary>
		public override string ToString()
		{
			if (InitialValue != null)
			{
				var initialText = GetInitialValueText(InitialValue);
				return $"初期値({initialText})";
			}

			if (InitialKind != ValueKind.None)
			{
				var kindName = NameAttribute.GetName(InitialKind);
				return $"初期値({kindName})";
			}

			if (FormulaSetting.ExpressionResult != null)
			{
				using (_db.BeginAccessLock())
				{
					var formulaText = GetAutoInputFormula(ExpressionFormat.Display);
					return $"計算({formulaText})";
				}
			}

			if (AutoNumberIncremental.HasValue)
			{
				var incremental = AutoNumberIncremental.Value;
				// Only positive increments get a leading "+". For example, 2 gives "+2", -1 gives
				// "-1", and 0 gives "0".
				var autoNumberText = (incremental > 0 ? "+" : null) + incremental;
				return $"オートナンバー({autoNumberText})";
			}

			return string.Empty;
		}

		private string GetInitialValueText(object initialValue)
		{
			// Only the text, number and table-link types are handled here. Any other data type
			// with a non-null initial value throws ArgumentOutOfRangeException.
			switch (DataType)
			{
				case DataType.ShortText:
				case DataType.LongText:
				case DataType.Number:
					return $"{initialValue}";
				case DataType.TableLink:
					// A value that is not a RecordId is treated as RecordId.Empty.
					var recordId = initialValue as RecordId? ?? RecordId.Empty;
					return GetRecordName(recordId);
				default:
					throw new ArgumentOutOfRangeException();
			}
		}

		/// <summary>
		/// Finds the record in the link table and returns its caption name. The settings window
		/// also uses this to label its record item.
		/// </summary>
		public string GetRecordName(RecordId recordId)
		{
			using (_db.BeginAccessLock())
			{
				var table = _db.GetTable(LinkTableId);
				var record = table.GetRecord(recordId);
				return record.GetCaptionName();
			}
		}
	}
}
