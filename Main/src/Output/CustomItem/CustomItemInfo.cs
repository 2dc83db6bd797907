/*
 * Holds one custom output item, built either from a raw calculation formula or from a list of
 * concatenated parts, and converts it to and from a saveable content form. CustomItemInfo owns a
 * CalculationPack; the formula text is compiled from either the raw string or from
 * CustomItemPartsConcatInfo.GetFormula, which joins each CustomItemPart.GetFormula. The display
 * names and cell text come from the compiled formula unless a concat info is set, in which case
 * the parts supply them. Create or one of the two setters must run before any member that reads
 * the calculation pack.
 */
using DataStructure;
using DataStructure.Calculation;
using DataStructure.Util;
using DataStructure.Impl;
using System.Linq;
using System.Text;

namespace Main.Output.CustomItem {
	/// <summary>
	/// 任意項目情報。
	/// </summary>
	public class CustomItemInfo {
		/// <summary>
		/// 作成される項目の式の種類。
		/// </summary>
		internal const ExpressionType FormulaExpressionType = ExpressionType.CustomText;

		/// <summary>
		/// 短い表示名のバイト数を数えるのに使用するエンコーディング。
		/// </summary>
		private static readonly Encoding ShortDisplayNameEncoding = Encoding.GetEncoding("Shift_JIS");

		/// <summary>
		/// 短い表示名のバイト数の最大値。
		/// この値を超える場合は末尾が省略される。
		/// </summary>
		private const int ShortDisplayNameMaxBytes = 20;

		/// <summary>
		/// 表示名。
		/// </summary>
		public string DisplayName { get; private set; }

		/// <summary>
		/// 詳細な表示名。
		/// </summary>
		public string DisplayFullName { get; private set; }

		/// <summary>
		/// セルに表示する文字列。
		/// </summary>
		public string CellText { get; private set; }

		/// <summary>
		/// 表示用の計算式。
		/// </summary>
		public string DisplayFormula { get; private set; }

		/// <summary>
		/// 命令をする帯。
		/// </summary>
		private readonly IBand _band;

		/// <summary>
		/// 計算するのに使用される計算式。
		/// </summary>
		private CalculationPack _calculationPack;

		/// <summary>
		/// 部分品連結（
		/// <see cref="ConcatInfo"/>
		/// ）かの値。
		/// </summary>
		public bool IsItemConcat => (ConcatInfo != null);

		/// <summary>
		/// <see cref="CalculationPack.Formula"/>
		/// </summary>
		public string CalculationFormula => _calculationPack.Formula;

		/// <summary>
		/// <see cref="CalculationPack.CalculationProperty"/>から作成した表示形式。
		/// </summary>
		public DataFormat DataFormat => _calculationPack.CalculationProperty.GetCellValueFormat().DataFormat;

		/// <summary>
		/// 項目が複数の値を持つ可能性があるかの値。
		/// 任意項目の場合、複数項目連結の式に含まれる複数の値を持つ項目を連結した場合が該当する。
		/// </summary>
		public bool IsMultiValue => _calculationPack.CalculationProperty.IsMultiValue;

		/// <summary>
		/// 部品連結情報。連結情報かの判定は
		/// <see cref="IsItemConcat"/>
		/// で行う。
		/// </summary>
		public CustomItemPartsConcatInfo ConcatInfo { get; private set; }

		/// <summary>
		/// 帯を設定してインスタンスを初期化する。
		/// </summary>
		/// <param name="band">帯。</param>
		public CustomItemInfo(IBand band) {
			// Only the band is stored here; the item has no formula until SetConcatInfo or
			// SetCalculationFormula is called.
			_band = band;
		}

		/// <summary>
		/// 保存情報から任意項目情報を作成する。
		/// </summary>
		/// <param name="content">保存時情報。</param>
		/// <param name="idCreator">保存idのIDに変換時に使用する。</param>
		/// <param name="table">保存時テーブル。</param>
		/// <returns>情報を作成できた場合は正常時情報。失敗した場合はnull。</returns>
		public static CustomItemInfo Create(CustomItemInfoContent content, IdCreator idCreator, ITable table) {
			// Returns null on null content, on a concat that resolves to no parts, or when neither
			// concat info nor a formula was saved.
			if(content == null) { return null; }
			
			BandId id = idCreator.GetBandId(table, content.Band);
			CustomItemInfo info = new CustomItemInfo(table.Schema.GetBand(id));

			// Concat info takes precedence over the saved formula, since GetContent writes both
			// and the formula is rebuilt from the parts anyway.
			if(content.ConcatInfo != null) {
				CustomItemPartsConcatInfo concatInfo = CustomItemPartsConcatInfo.Create(content.ConcatInfo, idCreator, table);
				// CustomItemPartsConcatInfo.Create drops parts that fail to resolve and returns
				// null only when none remain, so one missing field does not discard the item.
				if(concatInfo == null) { return null; }
				info.SetConcatInfo(concatInfo);
			}
			else if(content.CalculationFormula != null) {
				info.SetCalculationFormula(content.CalculationFormula);
			}
			else {
				return null;
			}

			return info;
		}

		/// <summary>
		/// 保存情報を作成する。
		/// </summary>
		/// <returns>保存情報。</returns>
		public CustomItemInfoContent GetContent() {
			// The formula is saved even when concat info exists, so a loader that ignores the
			// parts can still use it.
			return new CustomItemInfoContent() {
				Band = _band.Id.Value,
				ConcatInfo = ConcatInfo?.GetContent(),
				CalculationFormula = CalculationFormula
			};
		}

		/// <summary>
		/// 部分品連結情報を設定する。
		/// </summary>
		/// <param name="concatInfo">部分品連結情報。</param>
		public void SetConcatInfo(CustomItemPartsConcatInfo concatInfo) {
			// The formula must be set first, because SetCalculationFormula overwrites DisplayName,
			// DisplayFullName and CellText, which the lines below then replace with part-based
			// names.
			string formula = concatInfo.GetFormula();
			SetCalculationFormula(formula);

			ConcatInfo = concatInfo;
			DisplayName = concatInfo.GetDisplayName();
			DisplayFullName = concatInfo.GetDisplayFullName();
			// Passing false keeps newline parts as a raw "\n" in the cell text instead of the
			// "(改行)" label used in DisplayFullName.
			CellText = concatInfo.GetDisplayFullName(false);
		}

		/// <summary>
		/// 計算式を設定する。
		/// </summary>
		/// <param name="calculationFormula">計算式。</param>
		public void SetCalculationFormula(string calculationFormula) {
			var db = _band.GetDatabase();
			// The formula is compiled against the band's database, and the display form is then
			// derived from the compiled pack rather than from the raw input string.
			_calculationPack = new CalculationPack(db, FormulaExpressionType, calculationFormula);
			DisplayFormula = _calculationPack.GetDisplayFormula(_band);
			DisplayName = GetShortDisplayName(DisplayFormula);
			DisplayFullName = DisplayFormula;
			CellText = DisplayFormula;
		}

		/// <summary>
		/// 短い表示名を取得する。
		/// </summary>
		/// <param name="name">名前。</param>
		/// <returns>短い表示名。</returns>
		private static string GetShortDisplayName(string name) {
			// Null or empty input is returned unchanged.
			if(string.IsNullOrEmpty(name)) { return name; }

			int byteCount = 0;
			// Bytes are counted per character and cut at the first character that pushes the total
			// past 20. Example: 25 ASCII characters reach 21 bytes at index 20, so the first 20
			// characters plus "..." are returned; 11 full-width characters reach 22 bytes at index
			// 10, so 10 characters plus "..." are returned.
			for(int i = 0; i < name.Length; i++) {
				// 文字ごとのバイト数を取得する
				byte[] charByteArray = ShortDisplayNameEncoding.GetBytes(name[i].ToString());
				byteCount += charByteArray.Length;

				// バイト数が閾値を超える場合は閾値までの文字列を返す
				if(byteCount > ShortDisplayNameMaxBytes) { return name.Substring(0, i) + "..."; }
			}
			return name;
		}

		/// <summary>
		/// セルの値を計算する。
		/// </summary>
		/// <param name="record">レコード。</param>
		/// <param name="info">情報。</param>
		/// <returns>計算結果。</returns>
		public object CalculateCellValue(IRecord record, CalculationContextInfo info) {
			// The record is evaluated with the second argument false and with no INowGetter
			// supplied.
			return _calculationPack.CalculateCellValue(record, false, (INowGetter)null, info);
		}

		/// <summary>
		/// 計算する式の計算プロパティを取得する。
		/// </summary>
		/// <returns>計算プロパティ。</returns>
		public CalculationProperty GetCalculationProperty() {
			return _calculationPack.CalculationProperty;
		}

		/// <summary>
		/// この任意項目情報が使用用している単一の項目を取得する。
		/// </summary>
		/// <returns>単一の項目。<see cref="FieldText.NameText"/>の場合はnull。</returns>
		public IField GetSingleField() {
			// Items built only from a raw formula have no concat info and therefore return null.
			return ConcatInfo?.GetSingleField();
		}
	}

	/// <summary>
	/// 部品連結の情報。
	/// </summary>
	public class CustomItemPartsConcatInfo {
		/// <summary>
		/// 連結文字のデフォルト値。
		/// </summary>
		internal const string DefaultSeparatorString = ", ";

		/// <summary>
		/// 項目部品の配列。
		/// </summary>
		public CustomItemPart[] ItemParts { get; set; }

		/// <summary>
		/// 複数の値が含まれた場合は連結して表示するかの設定値。
		/// </summary>
		public bool ConcatenateMultiValues { get; set; }

		/// <summary>
		/// 連結文字列。
		/// </summary>
		public string SeparatorString { get; set; } = DefaultSeparatorString;

		/// <summary>
		/// 連結文字列が改行のみかの設定値。
		/// </summary>
		public bool IsNewLineSeparator => (SeparatorString == "\n");

		/// <summary>
		/// 表示名を取得する。
		/// </summary>
		/// <returns>表示名。</returns>
		public string GetDisplayName() {
			// The short name is the first part, with text parts quoted, plus "..." when more parts
			// follow; an empty or null list shows "-".
			if(ItemParts == null || ItemParts.Length == 0) { return "-"; }
			string displayName = ItemParts.First().GetDisplayName(useTextQuote: true);
			if(ItemParts.Length > 1) { return displayName + "..."; }
			return displayName;
		}

		/// <summary>
		/// 詳細名を取得する。
		/// </summary>
		/// <param name="isNamedNewLine">改行を特別な表記で表すかの値。</param>
		/// <returns>詳細名。</returns>
		public string GetDisplayFullName(bool isNamedNewLine = true) {
			if(ItemParts == null || ItemParts.Length == 0) { return "-"; }
			// Parts are joined with no separator, so text parts such as ", " supply their own
			// spacing.
			return string.Join("", ItemParts.Select(p => p.GetDisplayName(isNamedNewLine)));
		}

		/// <summary>
		/// 計算式を作成する。
		/// </summary>
		/// <returns>計算式。</returns>
		public string GetFormula() {
			// With no parts, the formula is an empty string literal, so it still compiles.
			if(ItemParts == null || ItemParts.Length == 0) { return "\"\""; }
			// Parts are joined with the & concatenation operator. When ConcatenateMultiValues is
			// set, the result is wrapped as TEXTJOIN(separator, TRUE, joined), with CHAR(10) used
			// for a lone "\n" separator and a string literal otherwise.
			string joinFormula = string.Join(" & ", ItemParts.Select(p => p.GetFormula()));
			if(!ConcatenateMultiValues) { return joinFormula; }
			string separatorFormula = (IsNewLineSeparator ? CustomItemPart.NewLineFormula : CalculationUtility.GetStringLiteral(SeparatorString));
			return $"TEXTJOIN({separatorFormula}, TRUE, {joinFormula})";
		}

		/// <summary>
		/// Contentから作成する。
		/// </summary>
		/// <param name="content">Content。</param>
		/// <param name="idCreator">保存前idのIDに変換前の情報を作成するオブジェクト。</param>
		/// <param name="table">テーブル。</param>
		public static CustomItemPartsConcatInfo Create(CustomItemPartsConcatInfoContent content, IdCreator idCreator, ITable table) {
			// Null content or null parts yield null; unresolved parts are filtered out rather than
			// failing the whole concat.
			var itemParts = content?.ItemParts?.Select(part => CustomItemPart.Create(part, idCreator, table)).Where(p => p != null).ToArray();
			if(itemParts == null || itemParts.Length == 0) { return null; }

			return new CustomItemPartsConcatInfo() {
				ItemParts = itemParts,
				ConcatenateMultiValues = content.ConcatenateMultiValues,
				SeparatorString = content.SeparatorString
			};
		}

		/// <summary>
		/// 部分品連結情報の保存時情報を作成する。
		/// </summary>
		/// <returns>部分品連結情報の保存時情報。</returns>
		public CustomItemPartsConcatInfoContent GetContent() {
			var content = new CustomItemPartsConcatInfoContent();
			content.ItemParts = ItemParts?.Select(part => part.GetContent()).ToArray();
			content.ConcatenateMultiValues = ConcatenateMultiValues;
			content.SeparatorString = SeparatorString;
			return content;
		}

		/// <summary>
		/// この部分品連結情報が使用用している単一の項目を取得する。
		/// </summary>
		/// <returns>単一の項目。<see cref="FieldText.NameText"/>の場合はnull。</returns>
		public IField GetSingleField() {
			// A null list gives null here as well, since null != 1; the single part's Field is
			// itself null for text parts.
			if(ItemParts?.Length != 1) { return null; }
			return ItemParts[0].Field;
		}
	}
	
	/// <summary>
	/// 項目部品。
	/// </summary>
	public class CustomItemPart {
		/// <summary>
		/// These are the display label and the formula used for a part whose Text is exactly "\n".
		/// </summary>
		internal const string NewLineDisplayName = "(改行)";
		internal const string NewLineFormula = "CHAR(10)";
		/// <summary>
		/// 使用される項目。
		/// 項目文字テキストの場合はnull。
		/// </summary>
		public IField Field { get; set; }

		/// <summary>
		/// 項目文字テキスト。
		/// 使用される項目がnullの場合有効。
		/// </summary>
		public string Text { get; set; }

		/// <summary>
		/// 改行かの判定値。
		/// </summary>
		public bool IsNewLine => (Text == "\n");

		/// <summary>
		/// 表示名を取得する。
		/// </summary>
		/// <param name="isNamedNewLine">改行を特別な名前にするかのフラグ。falseの場合はtextをそのまま返す。</param>
		/// <param name="useTextQuote">文字列を"で囲うかのフラグ。</param>
		/// <returns>表示名。</returns>
		public string GetDisplayName(bool isNamedNewLine = true, bool useTextQuote = false) {
			// Field parts take precedence: when Field is set, Text is ignored for both the display
			// name and the formula.
			if(Field != null) { return CalculationUtility.GetFieldItem(Field.Name, null); }
			if(IsNewLine) { return (isNamedNewLine ? NewLineDisplayName : Text); }
			return (useTextQuote ? "\"" + Text + "\"" : Text);
		}

		/// <summary>
		/// 計算式を作成する。
		/// </summary>
		/// <returns>計算式。</returns>
		public string GetFormula() {
			// The formula uses the field's save path, while the display name uses the field's
			// Name.
			if(Field != null) { return CalculationUtility.GetFieldItem(GetFieldPath(Field), null); }
			if(IsNewLine) { return NewLineFormula; }
			return CalculationUtility.GetStringLiteral(Text);
		}

		/// <summary>
		/// 項目のパスを取得する。
		/// </summary>
		/// <param name="field">項目。</param>
		/// <returns>項目のパス。</returns>
		private static string GetFieldPath(IField field) {
			var fieldText = CalculationUtility.GetFieldSaveText(field);
			// For a link field, the path appends "//" and the caption field of the linked table,
			// so the formula reads the caption value.
			if(!field.IsLink(true)) { return fieldText; }

			var linkTable = field.GetLinkTable();
			var captionField = linkTable.GetField(linkTable.Schema.CaptionFieldId);
			var captionText = CalculationUtility.GetFieldSaveText(captionField);
			return fieldText + "//" + captionText;
		}
		
		/// <summary>
		/// Contentから作成する。
		/// </summary>
		/// <param name="content">Content。</param>
		/// <param name="idCreator">保存前idのIDに変換前の情報を作成するオブジェクト。</param>
		/// <param name="table">テーブル。</param>
		public static CustomItemPart Create(CustomItemPartContent content, IdCreator idCreator, ITable table) {
			if(content == null) { return null; }
			IField field = null;
			// A Field value of 0 or less marks a text part; GetContent writes 0 when Field is
			// null, so the two methods round-trip.
			if(content.Field > 0) {
			    var f = idCreator.GetFieldId(table, content.Field);
				field = table.GetField(f);
				// A field id that no longer resolves in the table makes this part null; the caller
				// then drops it.
				if(field == null) { return null; }
			}
			return new CustomItemPart() { Field = field, Text = content.Text };
		}

		/// <summary>
		/// 項目部品を取得する。
		/// </summary>
		/// <returns>項目部品。</returns>
		public CustomItemPartContent GetContent() {
			var content = new CustomItemPartContent();
			content.Field = Field?.Id.Value ?? 0;
			content.Text = Text;
			return content;
		}
	}

	/// <summary>
	/// Saved form of CustomItemInfo. Band holds the band id value, and ConcatInfo takes precedence
	/// over CalculationFormula when both are present.
	/// </summary>
	public class CustomItemInfoContent {
		public int Band { get; set; }

		public CustomItemPartsConcatInfoContent ConcatInfo { get; set; }

		public string CalculationFormula { get; set; }
	}
	
	public class CustomItemPartsConcatInfoContent {
		public CustomItemPartContent[] ItemParts { get; set; }

		public bool ConcatenateMultiValues { get; set; }

		public string SeparatorString { get; set; }
	}

	/// <summary>
	/// Saved form of a part; Field is the field id value, or 0 for a text part.
	/// </summary>
	public class CustomItemPartContent {
		public int Field { get; set; }

		public string Text { get; set; }
	}
}
