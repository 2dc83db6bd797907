/*
 * Turns notification format text into display strings by splitting it into literal text and
 * {Name:Option} tokens, then replacing each token with call, history, terminal or database values.
 * Extract produces one string per matching search-result record, up to five, when the text
 * contains a Field token, and a single string otherwise; ExtractByRecord fills tokens from one
 * given record. Database reads run inside the database access lock. A serial number drawn from a
 * counter shared by all instances is assigned lazily and can be copied between extractors so
 * related texts show the same number.
 */
using System;
using DataStructure;
using Main.Cti.Popup;
using UiSupporting;
using UtilitiesLib.Basic;

namespace Main.Cti
{
	/// <summary>
	/// CTI条件情報・履歴情報のテキスト抽出の実装
	/// </summary>
	public class CtiNotifyTextExtractor
	{
		// 変数や項目選択の定数
		public const int ExtractionMax = 5;
		public const string DateTimeDefaultFormat = "yyyy/MM/dd HH:mm:ss";

		public const char NameStart = '{';
		public const char NameEnd = '}';
		public const char OptionSplit = ':';

		// 同一の通知テキストで統一するシリアル番号
		private static int _baseSerialNo;
		/// <summary>
		/// Zero until this instance first needs a serial number; after that it stays fixed, so
		/// every {SerialNo} in this extractor's texts shows the same value.
		/// </summary>
		private int _serialNo;

		private readonly UiGlobal _uiGlobal;
		private readonly CtiManager _ctiManager;
		private readonly CtiPopupInfo _popupInfo;
		private readonly CtiTelSearchResult _telSearchResult;
		private readonly CustomSetting _customSetting;

		private IDatabase Db => _uiGlobal.Db;

		public CtiNotifyTextExtractor(UiGlobal uiGlobal, CtiManager ctiManager, CtiPopupInfo popupInfo, CtiTelSearchResult telSearchResult, CustomSetting customSetting)
		{
			_uiGlobal = uiGlobal;
			_ctiManager = ctiManager;
			_popupInfo = popupInfo;
			_telSearchResult = telSearchResult;
			_customSetting = customSetting;
		}

		private int GetSerialNo()
		{
			if (_serialNo <= 0)
			{
				// Each instance takes the next value of the shared counter, e.g. the first
				// extractor to need one gets 1 and the next gets 2.
				_baseSerialNo++;
				_serialNo = _baseSerialNo;
			}
			return _serialNo;
		}

		public void CopySerialNoFrom(CtiNotifyTextExtractor other)
		{
			// 備考有無が異なるとき等に、シリアル番号を同一にする
			if (other == null || other._serialNo <= 0) return;
			this._serialNo = other._serialNo;
		}

		public string[] Extract(string formatText)
		{
			// フォーマット文字列を検索し、変数等を得る
			if (string.IsNullOrEmpty(formatText)) return ConstData.EmptyStrings;

			var items = ParseText(formatText);

			// 項目がある場合、検索結果の件数分抽出する（無ければ1回）
			if (HasField(items)) return ExtractWithResult(items);

			// 指定項目のみのとき、検索はスキップ
			return new[] { ExtractOne(items, null, null) };
		}

		public string ExtractByRecord(string formatText, IRootRecord record)
		{
			// 指定データをカレントデータとみなし、変数等を置換する
			if (string.IsNullOrEmpty(formatText)) return formatText;
			var items = ParseText(formatText);

			using (Db.BeginAccessLock())
			{
				return ExtractOne(items, record?.GetTable(), record);
			}
		}

		private static bool HasField(System.Collections.Generic.IList<Item> items)
		{
			return System.Linq.Enumerable.Any(items, item => item.ItemType == ItemType.Field);
		}

		private string[] ExtractWithResult(System.Collections.Generic.IList<Item> items)
		{
			using (Db.BeginAccessLock())
			{
				// 検索結果の件数分、置換したテキストを得る（ない場合は一度空で置換を実施）
				var result = new System.Collections.Generic.List<string>();
				// A null search result is treated as empty, which leads to the single extraction
				// with no record below.
				var searchResults = _telSearchResult?.Items ?? new System.Collections.Generic.List<CtiTelSearchResultItem>();
				bool any = false;
				foreach (var searchResult in searchResults)
				{
					var table = Db.GetTable(searchResult.SearchSetting.SearchTableId);
					foreach (var recId in searchResult.RecordIds)
					{
						var rec = table.GetRecord(recId);
						result.Add(ExtractOne(items, table, rec));
						any = true;

						// The limit counts strings across all search settings together, so later
						// tables may contribute nothing once five records have been used.
						if (result.Count >= ExtractionMax) return result.ToArray();
					}
				}
				// With no record the table is null, so Field tokens fall back to the configured
				// not-found text.
				if (!any) result.Add(ExtractOne(items, null, null));

				return result.ToArray();
			}
		}

		private string ExtractOne(System.Collections.Generic.IEnumerable<Item> items, ITable table, IRootRecord record)
		{
			return string.Join("", System.Linq.Enumerable.Select(items, item => GetText(item, table, record)));
		}

		private string GetText(Item item, ITable table, IRootRecord record)
		{
			// オプション処理1件分から、文字列を得る
			switch (item.ItemType)
			{
				case ItemType.String:
					return item.Str;

				case ItemType.Tel:
					// Calls that are not normal calls show the configured anonymous text instead
					// of the number, and no length option is applied.
					return _popupInfo.TelInfo.IsNormalCall ? GetSubstring(_popupInfo.TelInfo.TelNo, item.ItemOption) : _customSetting.AnonymousNumber;
				case ItemType.TelFormed:
					return _popupInfo.TelInfo.IsNormalCall ? _uiGlobal.TelNoSplitter.Split(_popupInfo.TelInfo.TelNo) : _customSetting.AnonymousNumber;
				case ItemType.Called:
					return _popupInfo.CallingDateTime.ToString(item.GetDateTimeFormat());

				case ItemType.HistoryCount:
					// A null history info interpolates to an empty string.
					return $"{_popupInfo.HistoryInfo?.RepeatCount}";
				case ItemType.LatestHistory:
					return _popupInfo.HistoryInfo?.LatestCalled.ToString(item.GetDateTimeFormat()) ?? "";

				case ItemType.DbName:
					return _uiGlobal.GetWindow<MainWindow>(true)?.GetDbName() ?? "";
				case ItemType.SerialNo:
					return GetSerialNo().ToString();

				case ItemType.Field:
					// An unknown field name or a missing table yields the configured not-found
					// text rather than an empty cell.
					var field = table?.FindRootField(item.ItemOption);
					if (field == null) return _customSetting.CustomFieldTextWhenNotFound;
					return record.GetCellDisplayString(field.Id);

				case ItemType.GroupName:
					return _ctiManager.FindDestGroupItem(_popupInfo)?.GroupName ?? "";
				case ItemType.PcName:
					return _popupInfo.DestTerminal?.Name ?? "";
				case ItemType.Device:
					return _popupInfo.TelInfo.CtiName ?? "";
				case ItemType.LineInfo:
					return _popupInfo.GetDestNormalizedDetail() ?? "";

				default:
					return String.Empty;
			}
		}

		private static string GetSubstring(string str, string lenText)
		{
			// 指定：先頭からの文字数
			// マイナス指定：末尾からの文字数
			int len = StringUtility.GetInt(lenText);
			if (len > 0)
			{
				if (len < str.Length) return str.Substring(0, len);
			}
			else if (len < 0)
			{
				if (-len < str.Length) return str.Substring(str.Length + len);
			}

			return str;
		}

		public static bool HasFieldItem(string formatText)
		{
			// テキスト内に項目が入っているか確認
			if (string.IsNullOrEmpty(formatText)) return false;
			return System.Linq.Enumerable.Any(ParseText(formatText), item => item.ItemType == ItemType.Field);
		}

		private static System.Collections.Generic.IList<Item> ParseText(string formatText)
		{
			// 文字列と {名前:オプション} の並びに分解する
			var itemList = new System.Collections.Generic.List<Item>();
			var buffer = new System.Text.StringBuilder();
			bool inName = false;

			foreach (char ch in formatText)
			{
				if (ch == NameStart)
				{
					if (inName)
					{
						// 名前の途中で開始文字が来たときは、それまでを文字列として扱う
						buffer.Insert(0, ch);
						AddItem(itemList, buffer.ToString(), false);
						buffer.Clear();
					}
					else
					{
						AddItem(itemList, buffer.ToString(), false);
						buffer.Clear();
						inName = true;
					}
				}
				else if (ch == NameEnd && inName)
				{
					// A closing brace only ends a name; outside a name it is kept as literal text
					// by the else branch.
					AddItem(itemList, buffer.ToString(), true);
					buffer.Clear();
					inName = false;
				}
				else
				{
					buffer.Append(ch);
				}
			}
			// A name left unclosed at the end is still parsed as a token, so if it is not
			// recognised its text is output with a closing brace added.
			AddItem(itemList, buffer.ToString(), inName);

			return itemList;
		}

		private static void AddItem(System.Collections.Generic.List<Item> itemList, string str, bool isName)
		{
			if (string.IsNullOrEmpty(str)) return;
			itemList.Add(new Item(str, isName));
		}

		private class Item
		{
			public string Str { get; }

			public ItemType ItemType { get; }
			public string ItemName { get; }
			public string ItemOption { get; }

			public string GetDateTimeFormat()
			{
				return !String.IsNullOrEmpty(ItemOption) ? ItemOption : DateTimeDefaultFormat;
			}

			public Item(string str, bool isName)
			{
				if (isName)
				{
					// Keeps the braced form so that an unrecognised name is output unchanged as
					// literal text.
					Str = NameStart + str +  NameEnd;

					int idx = str.IndexOf(OptionSplit);
					ItemName = idx < 0 ? str : str.Substring(0, idx);
					// Only the first colon splits, so {Called:HH:mm} gets the option HH:mm.
					ItemOption = idx < 0 ? null : str.Substring(idx + 1);

					// Matching ignores case, so {tel} works; a name that is not a member of the
					// enum becomes literal text.
					ItemType = Enum.TryParse(ItemName, true, out ItemType val) ? val : ItemType.String;
				}
				else
				{
					Str = str;
					ItemType = ItemType.String;
				}
			}
		}

		public enum ItemType
		{
			String,
			Tel,
			TelFormed,
			Called,

			HistoryCount,
			LatestHistory,
			DbName,
			SerialNo,

			Field,

			GroupName,
			PcName,
			Device,
			LineInfo,
		}
	}
}
