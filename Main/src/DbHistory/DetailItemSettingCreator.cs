/*
 * Builds a tree of labelled entries that describes settings objects: global options, telephony
 * popup and notification settings, saved table layouts, output templates, conditional formatting,
 * card layouts and grid column widths. Each public method takes one settings object and walks it.
 * It calls Add for single values and Layer for groups, and many group titles carry a count such as
 * "3 件設定". Null arrays are replaced by empty ones, so missing data shows as a zero count rather
 * than failing. Table and field ids are turned into names through Db and IdCreator. Every Layer
 * result is disposed after its child Add calls, through using or try/finally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommonData;
using Main.Card.Item;
using Main.Card.LayoutManagement;
using Main.Cti;
using Main.LayoutKeeping;
using Main.Output;
using Main.Parts.Filter;
using Main.Settings;
using UiSupporting.ConditionalFormatting;
using UiSupporting.DataGrid;
using DataStructure;
using DataStructure.Permissions;
namespace Main.DbHistory
{
	/// <summary>
	/// The public methods are separate entry points, each covering one settings type; the private
	/// helpers write the nested formatting items and card items.
	/// </summary>
	internal class DetailItemSettingCreator : AbstractDetailItemCreator
	{
		private const string UnknownName = "(不明)";

		public DetailItemSettingCreator(DbHistoryModelManager modelManager, DbPermissionsHolder dbPermissions)
			: base(modelManager, dbPermissions)
		{
		}

		/// <summary>
		/// Entries whose label starts with a full-width space are sub-settings of the entry before
		/// them, and they are added only when that entry enables them. Here the URL appears only
		/// for a custom map type.
		/// </summary>
		public void Global(GlobalSettingData data)
		{
			Add("表の長いテキストは非表示", data.IsDefaultLongTextHidden);
			Add("IME自動制御を行う", data.UseImeAutoMode);
			Add("地図", data.MapType);
			if (data.MapType == MapType.Custom)
			{
				Add("　カスタムURL", data.MapUrl);
			}
		}

		/// <summary>
		/// Returns right after the first entry when CTI is off, so nothing else is written.
		/// UseMultiTelNo controls both the trailing group definitions and whether destination group
		/// fields are listed inside the search and history settings.
		/// </summary>
		public void Cti(CtiSettingData data)
		{
			Add("CTIシステムの利用", data.UseCti);
			if (!data.UseCti)
			{
				return;
			}
			using (Layer("ポップアップ設定"))
			{
				PopupSetting popup = data.Popup;
				// Only displayed items are listed and counted. A null Display array gives "0 項目表示"
				// and an empty layer.
				DisplaySetting[] display = popup.Display?.Where((DisplaySetting d) => d.IsShown).ToArray() ?? new DisplaySetting[0];
				using (Layer("表示項目", string.Format("{0} 項目表示", display.Length)))
				{
					DisplaySetting[] array = display;
					for (int i = 0; i < array.Length; i++)
					{
						DisplaySetting item = array[i];
						string name = NameAttribute.GetName(item.FontSize);
						// The item's Kind is passed as the label, and the value is the display
						// name of its font size.
						Add(item.Kind, "文字サイズ=" + name);
					}
				}
				Add("着信番号で検索する", popup.UseSearch);
				if (popup.UseSearch)
				{
					// Only search settings marked as used are listed, and the layer title counts
					// only those.
					SearchSetting[] search = popup.Search?.Where((SearchSetting s) => s.IsUsed).ToArray() ?? new SearchSetting[0];
					using (Layer("　検索設定", string.Format("{0} 件設定", search.Length)))
					{
						for (int j = 0; j < search.Length; j++)
						{
							SearchSetting searchSetting = search[j];
							// A number prefix is used only when more than one entry is listed.
							// With three entries the labels become "1.検索テーブル", "2.検索テーブル" and so
							// on. With one entry the prefix is null, which C# concatenates as an
							// empty string, giving plain "検索テーブル".
							string num = ((search.Length <= 1) ? null : $"{j + 1}.");
							Add(num + "検索テーブル", searchSetting.SearchTableId);
							// These overloads take the search table id together with the field id
							// or ids, so each field is given along with the table it belongs to.
							Add(num + "検索フィールド", searchSetting.SearchTableId, searchSetting.SearchFieldId);
							Add(num + "表示フィールド", searchSetting.SearchTableId, searchSetting.DisplayFieldIds);
							if (data.UseMultiTelNo)
							{
								Add(num + "着信グループ入力先", searchSetting.SearchTableId, searchSetting.DestGroupFieldId);
							}
							// Related-table references are filtered and numbered the same way as
							// the search settings, with their own counter k.
							SearchReferenceSetting[] array2 = searchSetting.References?.Where((SearchReferenceSetting r) => r.IsUsed).ToArray() ?? new SearchReferenceSetting[0];
							using (Layer(num + "関連テーブル設定", $"{array2.Length} 件設定"))
							{
								for (int k = 0; k < array2.Length; k++)
								{
									SearchReferenceSetting searchReferenceSetting = array2[k];
									string num2 = ((array2.Length <= 1) ? null : $"{k + 1}.");
									Add(num2 + "関連テーブル", searchReferenceSetting.RefTableId);
									Add(num2 + "検索結果入力先", searchReferenceSetting.RefTableId, searchReferenceSetting.SearchResultFieldId);
									Add(num2 + "着信番号入力先", searchReferenceSetting.RefTableId, searchReferenceSetting.TelFieldId);
									if (data.UseMultiTelNo)
									{
										Add(num2 + "着信グループ入力先", searchReferenceSetting.RefTableId, searchReferenceSetting.DestGroupFieldId);
									}
								}
							}
						}
					}
				}
				Add("着信履歴を残す", popup.UseHistory);
				if (popup.UseHistory)
				{
					using (Layer("　履歴設定"))
					{
						// A null History still produces the entries, using a default
						// HistorySetting, so the layer is never left empty when history is on.
						HistorySetting historySetting = popup.History ?? new HistorySetting();
						Add("着信履歴テーブル", historySetting.HistoryTableId);
						Add("日付フィールド", historySetting.HistoryTableId, historySetting.DateTimeFieldId);
						Add("電話番号フィールド", historySetting.HistoryTableId, historySetting.TelFieldId);
						if (data.UseMultiTelNo)
						{
							Add("着信グループ入力先", historySetting.HistoryTableId, historySetting.DestGroupInputFieldId);
						}
					}
				}
			}
			using (Layer("カスタム通知設定"))
			{
				CustomSetting custom = data.Custom;
				Add("自動通知 (番号通知)", custom.ConditionOnymous);
				if (custom.ConditionOnymous)
				{
					Add("　条件", custom.ConditionOnymousDetail);
				}
				Add("自動通知 (番号非通知)", custom.ConditionAnonymous);
				if (custom.ConditionAnonymous)
				{
					Add("　非通知の電話番号", custom.AnonymousNumber);
				}
				Add("Brirarelの着信ポップアップ", custom.BrirarelPopup);
				// The button name is listed only when the popup setting is not NotOpen.
				if (custom.BrirarelPopup != BrirarelPopupOpening.NotOpen)
				{
					Add("　カスタム通知ボタン名", custom.CustomNoticeButtonName);
				}
				Add("通知方法", custom.NotificationMethod);
				// Only the fields of the chosen method are written. A method without a case here
				// adds nothing beyond the method entry itself.
				switch (custom.NotificationMethod)
				{
				case NotificationMethod.Clipboard:
					Add("　内容", custom.NoticeClipboardText);
					break;
				case NotificationMethod.File:
					Add("　パス", custom.NoticeFilePath);
					Add("　内容", custom.NoticeFileText);
					break;
				case NotificationMethod.Browser:
					Add("　URL", custom.NoticeBrowserUrl);
					break;
				case NotificationMethod.Program:
					Add("　パス", custom.NoticeProgramPath);
					Add("　パラメータ", custom.NoticeProgramParam);
					break;
				}
			}
			Add("複数の電話番号を扱う", data.UseMultiTelNo);
			if (!data.UseMultiTelNo)
			{
				return;
			}
			// A null DestGroup or null Items gives "0 件設定" and no group layers.
			DestGroupItem[] array3 = data.DestGroup?.Items ?? new DestGroupItem[0];
			using (Layer("　着信グループ定義", $"{array3.Length} 件設定"))
			{
				for (int l = 0; l < array3.Length; l++)
				{
					DestGroupItem destGroupItem = array3[l];
					// Each group's layer is titled with its 1-based position, with the group name
					// as the value.
					using (Layer($"{l + 1} 件目", destGroupItem.GroupName))
					{
						Add("グループ名", destGroupItem.GroupName);
						Add("着信PC", destGroupItem.Terminal);
						Add("着信機器", destGroupItem.DeviceType);
						Add("着信番号/COM", destGroupItem.Detail);
						Add("履歴保存", destGroupItem.SaveHistory);
						Add("ポップアップ色", destGroupItem.GetPopupColorCodeString());
					}
				}
			}
		}

		public void TableLayout(TableLayoutContent data)
		{
			// Lists every saved table layout: first the standard screen, then each named layout,
			// all under a layer titled with the 1-based position and the table name.
			TableLayoutContent.TableContent[] array = data.Tables ?? new TableLayoutContent.TableContent[0];
			using (Layer("設定", $"{array.Length} テーブル"))
			{
				for (int i = 0; i < array.Length; i++)
				{
					TableLayoutContent.TableContent tableContent = array[i];
					// The stored table reference is turned into a TableId before the name is
					// looked up.
					TableId tableId = base.IdCreator.GetTableId(tableContent.Table);
					string tableName = GetTableName(tableId);
					using (Layer($"{i + 1} 件目", tableName, valueIsTitle: true))
					{
						TableLayoutContent.LayoutContent baseLayout = tableContent.BaseLayout;
						// When no base layout is stored, the layer is titled "保存なし" and gets no
						// child entries.
						string text = ((baseLayout != null) ? "保存あり" : "保存なし");
						using (Layer("標準画面", text))
						{
							if (baseLayout != null)
							{
								// A null Filter or FieldLayout, or a null HasFieldOrder, is shown
								// as false.
								Add("検索条件の日付は相対値扱い", baseLayout.Filter?.IsRelativeDate ?? false);
								Add("フィールド表示順", baseLayout.FieldLayout?.HasFieldOrder ?? false);
								string name = NameAttribute.GetName(baseLayout.Position);
								Add("レコードの初期位置", name);
							}
						}
						TableLayoutContent.LayoutContent[] namedLayouts = tableContent.NamedLayouts ?? new TableLayoutContent.LayoutContent[0];
						for (int j = 0; j < namedLayouts.Length; j++)
						{
							TableLayoutContent.LayoutContent content = namedLayouts[j];
							using (Layer($"名前付き({j + 1})", content.Name, valueIsTitle: true))
							{
								FilterContent filter = content.Filter;
								// Filter, field layout, sort and aggregate are reported only as
								// present or absent. Only filter and field layout get a further
								// detail line.
								Add("検索条件", filter != null);
								if (filter != null)
								{
									Add("　日付は相対値扱い", filter.IsRelativeDate);
								}
								DataGridFieldLayoutContent fieldLayout = content.FieldLayout;
								Add("固定フィールド/非表示フィールド", fieldLayout != null);
								if (fieldLayout != null)
								{
									Add("　フィールド表示順", fieldLayout.HasFieldOrder ?? false);
								}
								Add("レコード並び", content.Sort != null);
								Add("集計項目", content.Aggregate != null);
								// The nullable flag maps to three texts: null gives "いいえ", true
								// gives "はい (展開)", and false gives "いいえ (収縮)".
								string text2 = ((!content.IsDefaultExpanded.HasValue) ? "いいえ" : (content.IsDefaultExpanded.Value ? "はい (展開)" : "いいえ (収縮)"));
								Add("階層の展開状態", text2);
								string name2 = NameAttribute.GetName(content.Position);
								Add("レコードの初期位置", name2);
							}
						}
					}
				}
			}
		}

		public void OutputTemplate(OutputTemplateContent data)
		{
			OutputTemplateItemContent[] array = data.Items ?? new OutputTemplateItemContent[0];
			using (Layer("出力テンプレート", $"{array.Length} テンプレート"))
			{
				for (int i = 0; i < array.Length; i++)
				{
					OutputTemplateItemContent outputTemplateItemContent = array[i];
					string name = outputTemplateItemContent.Name;
					TableId tableId = base.IdCreator.GetTableId(outputTemplateItemContent.Table);
					// The table name is fetched with a "{0}" format argument, which differs from
					// the single-argument call used for table layouts.
					string tableName = GetTableName(tableId, "{0}");
					string name2 = NameAttribute.GetName(outputTemplateItemContent.MappingType);
					using (Layer($"{i + 1} 件目", name, valueIsTitle: true))
					{
						Add("対象テーブル", tableName);
						Add("種類", name2);
					}
				}
			}
		}

		/// <summary>
		/// Writes two sibling groups. The first holds the per-table rules with tables ordered by
		/// name; the second holds the DB-wide rules, high list first and then low list. The
		/// try/finally blocks do the same job as using, and the first layer is always disposed
		/// before the second Layer call.
		/// </summary>
		public void ConditionalFormat(ConditionalFormattingSet data)
		{
			int num = data.TableItemListDic.Count;
			IDisposable display = Layer("テーブル個別", $"{num} テーブル");
			try
			{
				TableId[] array = data.TableItemListDic.Keys.ToArray();
				// Array.Sort(keys, items) sorts the name array and moves the TableId array in
				// step. For example, names ["B","A"] with ids [1,2] leave the ids as [2,1]. The
				// name array itself is a temporary and is discarded.
				Array.Sort(array.Select((TableId k) => Db.GetTableName(k)).ToArray(), array);
				TableId[] array2 = array;
				foreach (TableId key in array2)
				{
					ITable table = Db.GetTable(key);
					string text = table.Name;
					// A table with an empty or null name is labelled "(不明なテーブル)"; otherwise the
					// name is followed by " テーブル".
					string text2 = (string.IsNullOrEmpty(text) ? "(不明なテーブル)" : (text + " テーブル"));
					ConditionalFormattingTableItemList itemList = data.TableItemListDic[key];
					using (Layer(text2, $"{itemList.Count} 項目"))
					{
						for (int j = 0; j < itemList.Count; j++)
						{
							AddFormattingTableItem(itemList[j], j, table);
						}
					}
				}
			}
			finally
			{
				if (display != null)
				{
					display.Dispose();
				}
			}
			display = Layer("DB内共通");
			try
			{
				foreach (ConditionalFormattingCommonItem commonItemHigh in data.CommonItemHighList)
				{
					AddFormattingCommonItem(commonItemHigh);
				}
				foreach (ConditionalFormattingCommonItem commonItemLow in data.CommonItemLowList)
				{
					AddFormattingCommonItem(commonItemLow);
				}
			}
			finally
			{
				if (display != null)
				{
					display.Dispose();
				}
			}
		}

		private void AddFormattingTableItem(ConditionalFormattingTableItem item, int i, ITable table)
		{
			// The position i is zero-based, so the first rule is titled "1番目". The layer value
			// repeats the enabled state as text.
			using (Layer($"{i + 1}番目", item.IsEnabled ? "有効" : "無効"))
			{
				Add("有効", item.IsEnabled ? "○" : "×");
				Add("対象", item.GetTargetText(table));
				Add("条件", item.GetConditionText(table));
				// The four-argument Add passes the display text, null, and the format object
				// itself.
				Add("書式", CellFormat.GetDisplayText(item.Format), null, item.Format);
			}
		}

		private void AddFormattingCommonItem(ConditionalFormattingCommonItem item)
		{
			// The condition type text is used both as the layer title and as the "状態" entry.
			string conditionTypeText = item.GetConditionTypeText();
			using (Layer(conditionTypeText, item.IsEnabled ? "有効" : "無効"))
			{
				Add("有効", item.IsEnabled ? "○" : "×");
				Add("状態", conditionTypeText);
				Add("書式", CellFormat.GetDisplayText(item.Format), null, item.Format);
			}
		}

		/// <summary>
		/// Writes the DB-wide defaults first, then every card layout of every table in
		/// Db.GetTablesBySort order. The root count is the sum of layout array lengths over those
		/// tables, so it matches the number of layouts listed below it.
		/// </summary>
		public void CardPropertyLayout(CardPropertyLayoutManager manager)
		{
			using (Layer("DB共通"))
			{
				AddDbDefaultProperty(manager.DbDefault);
			}
			ITable[] sortedTables = Db.GetTablesBySort();
			int num = sortedTables.Sum((ITable t) => manager.GetCardPropertyLayoutDataArray(t.Id).Length);
			IDisposable cardLayoutRoot = Layer("カードレイアウト", num + " レイアウト");
			try
			{
				ITable[] array = sortedTables;
				foreach (ITable table in array)
				{
					int num2 = 0;
					CardPropertyLayoutManager.CardPropertyLayoutData[] cardPropertyLayoutDataArray = manager.GetCardPropertyLayoutDataArray(table.Id);
					foreach (CardPropertyLayoutManager.CardPropertyLayoutData data in cardPropertyLayoutDataArray)
					{
						// num2 restarts at 0 for each table and is pre-incremented, so a table's
						// layouts are numbered [1], [2] and so on.
						using (Layer($"{table.Name}テーブル[{++num2}]", data.Name, true))
						{
							Add("レイアウト名", data.Name);
							Add("メモ", data.Memo);
							CardCommonProperty cardDetailLayoutProperty = data.CardCommon;
							CardItemGroupContent[] itemGroups = data.Detail?.CardItemGroups;
							// Without item groups, placement type, column count and item order are
							// written at card level. With groups, the same kinds of values are
							// written for each group instead.
							if (itemGroups == null)
							{
								Add("配置方法", cardDetailLayoutProperty.PlacementType);
								Add("配置列数", PropertyText.GetLogicalColumnCountRequest(cardDetailLayoutProperty));
								Add("項目順", PropertyText.GetDbDefinitionOrder(cardDetailLayoutProperty));
							}
							Add("ラベルの配置(横)", PropertyText.GetName(cardDetailLayoutProperty.LabelHorizontalAlignment));
							Add("ラベルの列幅", PropertyText.GetLabelColumnWidth(cardDetailLayoutProperty.LabelColumnWidthData));
							Add("入力欄の列幅", PropertyText.GetEditorColumnWidth(cardDetailLayoutProperty.EditorColumnWidthData));
							Add("項目間余白", PropertyText.GetMargin(cardDetailLayoutProperty.ItemGapMargin, is2Elements: true));
							Add("項目端余白", PropertyText.GetMargin(cardDetailLayoutProperty.ItemEdgeMargin, is2Elements: false));
							Add("グループ間余白", PropertyText.GetMargin(cardDetailLayoutProperty.GroupGapMargin, is2Elements: true));
							Add("グループ端余白", PropertyText.GetMargin(cardDetailLayoutProperty.GroupEdgeMargin, is2Elements: false));
							if (itemGroups != null)
							{
								AddCardItemGroupsLayout(itemGroups, table);
								// A layout with groups ends here; its field or item list is not
								// written.
								continue;
							}
							// A null Detail counts as DB definition order, so the CardItems branch
							// below is reached only with a non-null Detail.
							bool isDbDefinitionOrder = data.Detail?.IsDbDefinitionOrder ?? true;
							if (isDbDefinitionOrder)
							{
								FieldId[] hiddenFieldIds = data.Detail?.GetHiddenFieldIds(table);
								// The visible fields are the table's root fields minus the hidden
								// ones, kept in GetRootFieldIds order. A null hidden list hides
								// nothing.
								HashSet<FieldId> hiddenFieldIdSet = ((hiddenFieldIds == null) ? new HashSet<FieldId>() : new HashSet<FieldId>(hiddenFieldIds));
								FieldId[] array2 = (from id in table.GetRootFieldIds()
									where !hiddenFieldIdSet.Contains(id)
									select id).ToArray();
								Dictionary<int, FieldCardItemContent> fieldCardItemContentDictionary = data.Detail?.GetFieldCardItemContentDictionary();
								using (Layer("項目", $"{array2.Length} 項目"))
								{
									for (int j = 0; j < array2.Length; j++)
									{
										FieldId key = array2[j];
										FieldCardItemContent value = null;
										// The per-field settings are keyed by the field id's int
										// Value. A field without an entry is listed by name only,
										// or as "(不明)" when the table has no such field.
										fieldCardItemContentDictionary?.TryGetValue(key.Value, out value);
										if (value == null)
										{
											string text = table.GetField(key)?.Name ?? "(不明)";
											Add($"{j + 1}.フィールド", text);
										}
										else
										{
											AddFieldCardItemLayout(value, j + 1, table);
										}
									}
									// The continue skips the CardItems listing; using disposes the
									// "項目" layer before control moves to the next layout.
									continue;
								}
							}
							CardItemContent[] cardItems = data.Detail.CardItems;
							AddCardItemsLayout(cardItems, table);
						}
					}
				}
			}
			finally
			{
				if (cardLayoutRoot != null)
				{
					cardLayoutRoot.Dispose();
				}
			}
		}

		private void AddCardItemGroupsLayout(CardItemGroupContent[] itemGroups, ITable table)
		{
			using (Layer("グループ", $"{itemGroups.Length} グループ"))
			{
				for (int i = 0; i < itemGroups.Length; i++)
				{
					CardItemGroupContent content = itemGroups[i];
					AddCardItemGroupLayout(content, i + 1, table);
				}
			}
		}

		/// <summary>
		/// The layer value is treated as a title only when the group has a non-empty title.
		/// </summary>
		private void AddCardItemGroupLayout(CardItemGroupContent content, int n, ITable table)
		{
			using (Layer($"{n}.グループ", content.Title, !string.IsNullOrEmpty(content.Title)))
			{
				Add("グループ名", content.Title);
				// Group values are read through a CardItemGroupProperty built from the stored
				// property, then the group's items are listed.
				CardItemGroupProperty cardItemGroupProperty = new CardItemGroupProperty(content.Property);
				Add("配置方法", cardItemGroupProperty.PlacementType);
				Add("配置列数", PropertyText.GetLogicalColumnCountRequest(cardItemGroupProperty));
				Add("ラベルの配置(横)", PropertyText.GetName(cardItemGroupProperty.LabelHorizontalAlignment));
				Add("ラベルの列幅", PropertyText.GetLabelColumnWidth(cardItemGroupProperty.LabelColumnWidthData));
				Add("入力欄の列幅", PropertyText.GetEditorColumnWidth(cardItemGroupProperty.EditorColumnWidthData));
				Add("項目間余白", PropertyText.GetMargin(cardItemGroupProperty.ItemGapMargin, is2Elements: true));
				Add("項目端余白", PropertyText.GetMargin(cardItemGroupProperty.ItemEdgeMargin, is2Elements: false));
				Add("グループ間余白", PropertyText.GetMargin(cardItemGroupProperty.GroupGapMargin, is2Elements: false));
				AddCardItemsLayout(content.CardItems, table);
			}
		}

		private void AddCardItemsLayout(CardItemContent[] cardItemContents, ITable table)
		{
			using (Layer("項目", $"{cardItemContents.Length} 項目"))
			{
				for (int i = 0; i < cardItemContents.Length; i++)
				{
					CardItemContent content = cardItemContents[i];
					AddCardItemLayout(content, table, i + 1);
				}
			}
		}

		private void AddCardItemLayout(CardItemContent content, ITable table, int n)
		{
			// Any type other than Field, Space or Separator throws, which ends the whole card
			// layout listing.
			switch (content.Type)
			{
			case CardItemType.Field:
				AddFieldCardItemLayout(content.FieldCardItem, n, table);
				break;
			case CardItemType.Space:
				AddSpaceCardItemLayout(content.SpaceProperty, n);
				break;
			case CardItemType.Separator:
				// Separators use the same SpaceProperty data and wrapper as spaces; only the layer
				// label differs.
				AddSeparatorCardItemLayout(content.SpaceProperty, n);
				break;
			default:
				throw new ArgumentOutOfRangeException();
			}
		}

		private void AddFieldCardItemLayout(FieldCardItemContent content, int n, ITable table)
		{
			FieldId fieldId = content.GetFieldId(table);
			IField field = table.GetField(fieldId);
			// A field missing from the table is shown as "(不明)". The CardItemProperty is still
			// built, with a null field.
			string text = field?.Name ?? "(不明)";
			using (Layer($"{n}.フィールド", text, !string.IsNullOrEmpty(text)))
			{
				Add("フィールド名", text);
				CardItemProperty cardItemProperty = new CardItemProperty(field, content.Property);
				AddLayoutProperty(cardItemProperty);
				Add("ラベル名", cardItemProperty.LabelName);
				Add("ラベルの配置(横)", PropertyText.GetName(cardItemProperty.LabelHorizontalAlignment));
				Add("項目間余白", PropertyText.GetMargin(cardItemProperty.ItemGapMargin, is2Elements: false));
			}
		}

		private void AddSpaceCardItemLayout(SpaceCardItemPropertyContent content, int n)
		{
			using (Layer($"{n}.スペース"))
			{
				SpaceCardItemProperty cardItemProperty = new SpaceCardItemProperty(content);
				AddLayoutProperty(cardItemProperty);
			}
		}

		private void AddSeparatorCardItemLayout(SpaceCardItemPropertyContent content, int n)
		{
			using (Layer($"{n}.区切り"))
			{
				SpaceCardItemProperty cardItemProperty = new SpaceCardItemProperty(content);
				AddLayoutProperty(cardItemProperty);
			}
		}

		private void AddLayoutProperty(ILayoutProperty property)
		{
			// A negative column span means the full width. For example, -1 is shown as "横幅全部" and
			// 2 as "2".
			Add("マス数(横)", (property.ColumnSpan < 0) ? "横幅全部" : property.ColumnSpan.ToString());
			Add("マス数(縦)", property.RowSpan.ToString());
			Add("配置条件(流動時)", property.PlacementCondition);
		}

		private void AddDbDefaultProperty(DbDefaultProperty dbDefault)
		{
			// The DB defaults are read through DbDefaultPropertyText, and each value goes through
			// AddIfNotNull instead of Add.
			DbDefaultPropertyText dbDefaultPropertyText = new DbDefaultPropertyText(dbDefault);
			AddIfNotNull("ラベル配置(横)", dbDefaultPropertyText.LabelHorizontalAlignment);
			AddIfNotNull("ラベルの列幅", dbDefaultPropertyText.LabelColumnWidthData);
			AddIfNotNull("入力欄の列幅", dbDefaultPropertyText.EditorColumnWidthData);
			AddIfNotNull("項目間余白", dbDefaultPropertyText.ItemGapMargin);
			AddIfNotNull("項目端余白", dbDefaultPropertyText.ItemEdgeMargin);
			AddIfNotNull("グループ間余白", dbDefaultPropertyText.GroupGapMargin);
			AddIfNotNull("グループ端余白", dbDefaultPropertyText.GroupEdgeMargin);
		}

		/// <summary>
		/// Tables are visited in Db.GetTablesBySort order, and tables with no stored widths are
		/// skipped. The top count is the dictionary's own entry count, so it can include ids that
		/// match no table and are therefore not listed.
		/// </summary>
		public void DataGridFieldWidth(DataGridFieldWidthSetContent contents)
		{
			ITable[] tables = Db.GetTablesBySort();
			// The count is read through the Dictionary<int, DataGridFieldWidthContent> view of the
			// contents.
			using (Layer("設定テーブル", ((System.Collections.Generic.Dictionary<int, DataGridFieldWidthContent>)contents).Count.ToString()))
			{
				ITable[] array = tables;
				for (int num = 0; num < array.Length; num++)
				{
					ITable table = array[num];
					DataGridFieldWidthContent widths;
					if (!contents.TryGetValue(table.Id.Value, out widths))
					{
						continue;
					}
					using (Layer(table.Name, $"{widths.Count}フィールド"))
					{
						// Each pair holds an int field key and a width. Keys that resolve to no
						// field give null and are dropped, so fewer rows than the layer's field
						// count may appear.
						List<FieldWidthItem> items = widths
							.Select((KeyValuePair<int, double> pair) => GetFieldWidthItem(table.GetField(IdCreator.GetFieldId(table, pair.Key)), pair.Value))
							.Where((FieldWidthItem item) => item != null)
							.ToList();
						// Rows are ordered by field name using FieldWidthItem.CompareTo, not by
						// dictionary order.
						items.Sort();
						foreach (FieldWidthItem item in items)
						{
							Add(item.Name, item.Width);
						}
					}
				}
			}
		}

		/// <summary>
		/// A NaN width is shown as "*". Any other width is formatted with no decimals, so 120.6
		/// becomes "121".
		/// </summary>
		private static FieldWidthItem GetFieldWidthItem(IField field, double width)
		{
			if (field == null)
			{
				return null;
			}
			return new FieldWidthItem
			{
				Name = field.Name,
				Width = (double.IsNaN(width) ? "*" : width.ToString("F0"))
			};
		}

		private class FieldWidthItem : IComparable<FieldWidthItem>
		{
			public string Name { get; set; }

			public string Width { get; set; }

			/// <summary>
			/// Compares by name with current-culture rules. A null other compares as a null name,
			/// which string.Compare orders before any non-null name.
			/// </summary>
			public int CompareTo(FieldWidthItem other)
			{
				return string.Compare(Name, other?.Name, StringComparison.CurrentCulture);
			}
		}
	}
}
