/*
 * Converts a field definition (IImplField) to and from a flat content object for serialization,
 * holding its settings as ints, strings and nested content objects. The internal constructor reads
 * a field, turning enums into ints and packing three flags into Bools. SetValues writes the
 * content back onto a field in a fixed order, because later steps read values that earlier steps
 * set: DataType, LinkInfo and the auto-number definition. For a link field, LinkFieldId is
 * resolved later by an action queued through AddAction, which runs once a database is supplied.
 * TraverseSettingContext passes the shared context down to LinkInfo and InitialValue, and
 * GetFunctionVersion raises the required version according to the features the field uses.
 */
#nullable enable
using CommonData;
using DataStructure.Impl;
using DataStructure.Util;
using System;
using System.Diagnostics;

namespace DataStructure.Serialization
{
	/// <summary>
	/// シリアライズ/デシリアライズで使用するデータを格納するクラスです。
	/// </summary>
	public class FieldContent : ActionContent
	{

		/// <summary>
		/// フィールドIDを取得／設定します。
		/// </summary>
		public int Id { get; set; }

		/// <summary>
		/// 名前を取得／設定します。
		/// </summary>
		public string? Name { get; set; }

		/// <summary>
		/// DataTypeを取得／設定します。
		/// </summary>
		public int DataType { get; set; }

		/// <summary>
		/// DataFormatを取得／設定します。
		/// </summary>
		public int DataFormat { get; set; }

		/// <summary>
		/// CustomNumberFormatを取得／設定します。
		/// </summary>
		public CustomNumberFormatContent? CustomNumberFormat { get; set; }

		/// <summary>
		/// フォーマット詳細設定フラグを取得／設定します。
		/// 計算項目の場合は、true のときデータ形式をサイトで保存します。
		/// </summary>
		public bool IsFormatDirect { get; set; }

		/// <summary>
		/// ZipCodeDetailを取得／設定します。
		/// </summary>
		public ZipCodeDetailContent? ZipCodeDetail { get; set; }

		/// <summary>
		/// Bools を取得／設定します。
		/// </summary>
		public int Bools { get; set; }

		/// <summary>
		/// IValueListIdを取得／設定します。
		/// </summary>
		public int ValueList { get; set; }

		/// <summary>
		/// LinkInfoContent を取得／設定します。
		/// </summary>
		public LinkInfoContent? LinkInfo { get; set; }

		/// <summary>
		/// 初期入力値を取得／設定します。
		/// </summary>
		public InitialValueContent? InitialValue { get; set; }

		/// <summary>
		/// 初期値種別を取得／設定します。
		/// </summary>
		public int InitialKind { get; set; }

		/// <summary>
		/// CalculationAutoInputを取得／設定します。
		/// </summary>
		public CalculationAutoInputDefinition.Content? CalculationAutoInput { get; set; }

		/// <summary>
		/// AutoNumberを取得／設定します。
		/// </summary>
		public AutoNumberDefinition.Content? AutoNumber { get; set; }

		/// <summary>
		/// 手動入力許可を取得／設定します。
		/// </summary>
		public int AllowManualInput { get; set; }

		/// <summary>
		/// 変換モードを取得／設定します。
		/// </summary>
		public int ImeMode { get; set; }

		/// <summary>
		/// 機能ボタンを取得／設定します。
		/// </summary>
		public int FunctionButton { get; set; }

		/// <summary>
		/// データ計算式を取得／設定します。
		/// </summary>
		public string? CalculationFormula { get; set; }

		/// <summary>
		/// FieldContent クラスの新しいインスタンスを初期化します。
		/// </summary>
		public FieldContent()
		{
		}

		/// <summary>
		///     FieldContentクラスの新しいインスタンスを初期化します。
		///     FieldContentが使用する各プロパティは、引数で渡されたImplFieldの値で初期化されます。
		/// </summary>
		/// <param name="field">値を格納するImplFieldを指定してください。</param>
		internal FieldContent(IImplField field)
		{
			Id = field.Id.Value;

			Name = field.Name;

			DataType = (int)field.DataType;
			// A Calculation field keeps its data format only when IsFormatDirect is set; otherwise
			// DataFormat stays 0 and CustomNumberFormat stays null in the content.
			if (field.DataType != DataStructure.DataType.Calculation || field.IsFormatDirect)
			{
				DataFormat = (int)field.DataFormat;
				CustomNumberFormat = CustomNumberFormatContent.GetInstance(field.CustomNumberFormat);
			}

			IsFormatDirect = field.IsFormatDirect;

			ZipCodeDetail = ZipCodeDetailContent.GetInstance(field.ZipCodeDetail);

			// Packs multi-value, unique and not-empty into bits 0, 1 and 2, as built by GetBools.
			Bools = GetBools(field);
			ValueList = field.ValueListId.Value;

			// AutoLinkを含む（参照項目もAutoLinkを含む）
			// 計算項目以外は指定を取り込んで
			if (field.DataType != DataStructure.DataType.Calculation)
			{
				// Calculation fields store no LinkInfo, so when the content is read back,
				// GetLinkInfo falls back to a default LinkFieldInfo.
				LinkInfo = new LinkInfoContent(field.LinkInfo);
			}

			InitialValue = InitialValueContent.GetContent(field.InitialValue);

			InitialKind = (int)field.InitialKind;
			CalculationAutoInput = field.CalculationAutoInput?.GetContent();
			AutoNumber = field.AutoNumber?.GetContent();

			AllowManualInput = (int)field.AllowManualInput;
			ImeMode = (int)field.ImeMode;
			FunctionButton = (int)field.FunctionButton;
			CalculationFormula = field.CalculationFormula;
		}

		internal void SetValues(ITable table, IImplField field)
		{
			field.Name = Name;

			// DataType is assigned first so that the Calculation branch below and
			// CalculationAutoInputDefinition.Get read the type taken from this content rather than
			// the field's previous type.
			field.DataType = GetDataType();

			var calculated = field.IsCalculated();
			// Calculated fields get no auto-number definition; the result feeds both IsAutoNumber
			// in the cell format and field.AutoNumber further down.
			var autoNumber = GetAutoNumberDefinition(calculated, table.Db);
			var cellValueFormat = GetCellValueFormat(autoNumber);

			if (field.DataType != DataStructure.DataType.Calculation)
			{
				field.DataFormat = cellValueFormat.DataFormat;
				field.CustomNumberFormat = cellValueFormat.CustomNumberFormat;
			}
			else
			{
				// A Calculation field keeps its format only through CellValueFormatDirect, which
				// is set to null unless IsFormatDirect was saved as true.
				field.CellValueFormatDirect = IsFormatDirect ? cellValueFormat : null;
			}

			field.ZipCodeDetail = GetZipCodeDetail(table);

			SetBools(field, Bools);

			field.ValueListId = ValueListId.Get(table.Db, ValueList);

			// LinkInfo must be set before the initial value, because GetInitialValue needs
			// field.LinkInfo.LinkTableId to rebuild a RecordId initial value.
			field.LinkInfo = GetLinkInfo(table, field.Band);

			if (!calculated)
			{
				field.InitialValue = GetInitialValue(table.Db, field.LinkInfo.LinkTableId);
				field.InitialKind = GetInitialKind();

				field.CalculationAutoInput = CalculationAutoInputDefinition.Get(
					CalculationAutoInput, table.Db, field.DataType, field.IsMultiValue);
			}
			else
			{
				// Calculated fields drop any initial value, initial kind and calculation
				// auto-input, whatever the content holds.
				field.InitialValue = null;
				field.InitialKind = ValueKind.None;
				field.CalculationAutoInput = null;
			}


			field.AutoNumber = autoNumber;
			field.AllowManualInput = GetManualInputAllowingType();
			field.ImeMode = GetImeMode();
			field.FunctionButton = GetFunctionButton();
			field.CalculationFormula = CalculationFormula;

			// Queued after every other setting, because the deferred action replaces
			// field.LinkInfo with one whose LinkFieldId has been resolved.
			SetFinishingAction(field);
		}

		/// <summary>
		/// Example: a multi-value, unique, optional field gives 1 | 2 | 0 = 3, while an AutoLink
		/// field marked multi-value and not-empty gives 0 | 0 | 4 = 4, since GetIsMultiValue
		/// reports false for it.
		/// </summary>
		private static int GetBools(IField field)
		{
			return ((GetIsMultiValue(field) ? 1 : 0) << 0)
				 | ((field.IsUniq ? 1 : 0) << 1)
				 | ((field.IsNotEmpty ? 1 : 0) << 2);
		}

		private static bool GetIsMultiValue(IField field)
		{
			// AutoLink and Calculation fields are always serialized as single-valued, whatever
			// their IsMultiValue says.
			if (field.DataType == DataStructure.DataType.AutoLink || field.DataType == DataStructure.DataType.Calculation)
			{
				return false;
			}
			else
			{
				return field.IsMultiValue;
			}
		}

		private static void SetBools(IField field, int value)
		{
			// Reverses GetBools bit by bit, and bits above 2 are ignored; for example, 5 sets
			// IsMultiValue and IsNotEmpty and clears IsUniq.
			field.IsMultiValue = (value & 1) != 0;
			field.IsUniq = (value & 2) != 0;
			field.IsNotEmpty = (value & 4) != 0;
		}

		private DataType GetDataType()
		{
			return (DataType)DataType;
		}

		private ICellValueFormat GetCellValueFormat(AutoNumberDefinition? autoNumber)
		{
			return new CellValueFormat
			{
				DataFormat = GetDataFormat(),
				CustomNumberFormat = CustomNumberFormat?.GetCustomNumberFormat(),
				IsAutoNumber = autoNumber?.HasSet() ?? false
			};
		}

		private DataFormat GetDataFormat()
		{
			return (DataFormat)DataFormat;
		}

		private ZipCodeDetail? GetZipCodeDetail(ITable table)
		{
			return ZipCodeDetail?.GetZipCodeDetail(table);
		}

		private LinkFieldInfo GetLinkInfo(ITable table, IBand band)
		{
			return LinkInfo == null ? default : LinkInfo.GetLinkFieldInfo(table, band);
		}

		private object? GetInitialValue(IDatabase db, TableId linkTableId)
		{
			return this.InitialValue?.GetValue(db, linkTableId);
		}

		private ValueKind GetInitialKind()
		{
			return (ValueKind)InitialKind;
		}

		private AutoNumberDefinition? GetAutoNumberDefinition(bool isCalculated, IDatabase db)
		{
			return isCalculated ? null : AutoNumberDefinition.Get(AutoNumber, db);
		}

		private ManualInputAllowingType GetManualInputAllowingType()
		{
			var type = AllowManualInput;
			VerifyAllowManualInput((ManualInputAllowingType)type);
			return (ManualInputAllowingType)type;
		}

		private ImeMode GetImeMode()
		{
			var imeMode = ImeMode;
			VerifyImeMode((ImeMode)imeMode);
			return (ImeMode)imeMode;
		}

		private FunctionButtonType GetFunctionButton()
		{
			var type = (FunctionButtonType)FunctionButton;
			VerifyFunctionButton(type);
			return type;
		}

		[Conditional("DEBUG")]
		private static void VerifyDataType(DataType dataType)
		{
		}

		[Conditional("DEBUG")]
		private static void VerifyDataFormat(DataFormat dataFormat)
		{
		}

		[Conditional("DEBUG")]
		private static void VerifyValueKind(ValueKind valueKind)
		{
		}

		private static void VerifyAllowManualInput(ManualInputAllowingType type)
		{
		}

		private static void VerifyImeMode(ImeMode imeMode)
		{
		}

		private void VerifyFunctionButton(FunctionButtonType functionButton)
		{
		}


		private void SetFinishingAction(IField field)
		{
			// AutoLinkの場合は最後にセットする必要がある
			if (field.IsLink())
			{
				LinkFieldInfo info = field.LinkInfo;
				// Only a link with a non-empty LinkFieldId needs resolving, and such a link must
				// also carry a non-empty LinkTableId, which SerializingException.Check verifies.
				if (info.LinkFieldId.IsEmpty == false)
				{
					SerializingException.Check(info.LinkTableId.IsEmpty == false,
						$"LinkFieldId が設定されているのに LinkTableId が空。");

					// The deferred action gets the link table from the database it is given and
					// rebuilds LinkFieldId through FieldId.Get against that table. This replaces
					// the bare FieldId that GetLinkFieldInfo built from the raw int, and the
					// updated info is then written back to the field.
					Action<IDatabase> action = db =>
					{
						var linkTable = db.GetTable(info.LinkTableId);

						info.LinkFieldId = FieldId.Get(linkTable, info.LinkFieldId.Value);
						field.LinkInfo = info;
					};

					AddAction(action);
				}
			}
		}

		#region ActionContent の実装

		/// <summary>
		/// コンテキスト情報を API リクエスト内で共有するための拡張ポイントのメソッドです。
		/// 本メソッドによって各種コンテンツで SharedContext を共有するように再帰的な走査を行います。
		/// </summary>
		/// <param name="context">コンテキスト共有オブジェクトのSharedContextを指定してください。</param>
		protected override void TraverseSettingContext(SharedContext context)
		{
			// LinkInfo and InitialValue are the only nested contents that take the shared context,
			// and either may be null.
			if (LinkInfo != null)
			{
				LinkInfo.SetContext(context);
			}
			if (InitialValue != null)
			{
				InitialValue.SetContext(context);
			}
		}

		#endregion ActionContent の実装

		#region バージョン情報管理

		/// <summary>
		/// Fieldの機能に基づいた、最小バージョンを取得する、コンテキストを使用する拡張ポイントのメソッドです。
		/// </summary>
		/// <param name="context">versionContextを指定してください。</param>
		/// <param name="tableId">作業中のTableIdを指定してください。</param>
		public void GetFunctionVersion(VersionContext context, int tableId)
		{
			// A link whose target is the table being processed needs 6.2.0, and any manual-input
			// setting other than 0 needs 6.0.0.
			if (LinkInfo?.LinkTableId == tableId)
			{
				context.Update(VersionInfo.Ver6_2_0);
			}
			if (AllowManualInput != 0)
			{
				context.Update(VersionInfo.Ver6_0_0);
			}
			if (ZipCodeDetail is not null)
			{
				// With ZIP code details, an app version of at least 5.0.0 raises the requirement
				// to 5.0.0, while an older app version gets 2.2.0 instead.
				if (!VersionInfo.Ver5_0_0.IsGreaterThan(context.AppVer))
				{
					context.Update(VersionInfo.Ver5_0_0);
				}
				else
				{
					context.Update(VersionInfo.Ver2_2_0);
				}
			}
			if (FunctionButton == (int)FunctionButtonType.Mailer)
			{
				context.Update(VersionInfo.Ver2_2_0);
			}
		}
		#endregion バージョン情報管理
	}
}
