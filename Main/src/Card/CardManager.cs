/*
 * Keeps the list of open card windows and decides whether a request reuses an existing window or
 * creates a new one. Open checks table visibility and add permission, syncs any record-list
 * binder, picks a layout index and hands off to OpenInternal. OpenInternal runs under the database
 * access lock and handles deleted records, lookup of an existing card and applying a content
 * record. Each created card is hooked to Closing, which saves its layout, and Closed, which drops
 * it from the list and can reopen it with a new layout. Commit, zoom, lock loss and close-all
 * iterate the same list.
 */
using DataStructure;
using Infragistics.Windows.DataPresenter;
using Main.Card.LayoutManagement;
using Main.Card.RecordListBinding;
using Main.Data;
using Main.LayoutKeeping;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using UiSupporting;
using UiSupporting.Managers;

namespace Main.Card
{
	public class CardManager: ICardManager
	{
		/// <summary>
		/// Caption for the permission and warning messages shown while a card is being opened.
		/// </summary>
		public const string OpeningCaption = "カードを開く";
		private readonly UiGlobal _uiGlobal;
		private readonly LayoutKeeper _layoutKeeper;
		private readonly CardPropertyLayoutManager _propertyLayoutManager;
		/// <summary>
		/// Cards are added before they are shown and removed when Closed fires, or when applying a
		/// content record fails right after creation.
		/// </summary>
		private readonly List<CardWindow> _cardList = new List<CardWindow>();
		/// <summary>
		/// While a table id is present, new cards of that table are created with
		/// initialCardLocationRequest false. Closing any card of the table removes the id, so the
		/// next card of that table requests its initial location again.
		/// </summary>
		private readonly HashSet<TableId> _locationDirectedCardSet = new HashSet<TableId>();

		private MainContainer Main => _uiGlobal.Container<MainContainer>();
		private IDatabase Db => _uiGlobal.Db;
		private DataStructure.Permissions.DbPermissionsHolder DbPermissions => _uiGlobal.DbPermissions;
		internal CardPropertyLayoutManager PropertyLayoutManager => _propertyLayoutManager;

		public event EventHandler<CardEventArgs>? CardOpend;

		public CardManager(UiGlobal uiGlobal, LayoutKeeper layoutKeeper, CardPropertyLayoutSetContent content)
		{
			_uiGlobal = uiGlobal;
			_layoutKeeper = layoutKeeper;
			_propertyLayoutManager = new CardPropertyLayoutManager(Main, content, layoutKeeper);
			_propertyLayoutManager.Register();
		}

		/// <summary>
		/// カードを開く
		/// </summary>
		/// <param name="layoutIndexRequest">レイアウトインデックス指定（nullならユーザ設定による）</param>
		public ICard? Open(
					ITable table, RecordId? recordIdRequest, Action<ICard>? initializeAction = null,
					FieldId? fieldId = null, IRootRecord? contentRecord = null,
					ICardBinder? binder = null, int? layoutIndexRequest = null)
		{
			// No record id means a new record.
			var recordId = recordIdRequest ?? RecordId.Empty;
			if(!DbPermissions.IsTableVisible(table.Id, DataStructure.Permissions.RecordDisplayFormat.Card)) {
				_uiGlobal.ShowNotPermittedMessage(OpeningCaption);
				return null;
			}

			// An empty record id means a new record, so adding also needs Add permission on top of
			// visibility.
			if(recordId.IsEmpty && !DbPermissions.IsRecordEditable(DataStructure.Permissions.EditPermissionType.Add, table.Id)) {
				_uiGlobal.ShowNotPermittedMessage(OpeningCaption);
				return null;
			}

			// A binder that is not a CardRecordListBinder becomes null here and passes the check.
			if(!EnsureBinderConsistency(binder as CardRecordListBinder, table, recordId))
				return null;

			int layoutIndex = layoutIndexRequest ?? _propertyLayoutManager.GetCardLastValidLayoutIndex(table.Id);

			// ContentRecordを表示Uictrlと初期化
			var card = OpenInternal(table, recordId, layoutIndex, initializeAction, false, contentRecord, binder);
			if(card == null)
				return null;

			CardOpend?.Invoke(this, new CardEventArgs(card));

			// An empty field id selects the table's caption field; activation is posted at Loaded
			// priority so it runs after the window is shown.
			if(fieldId != null) {
				if(fieldId.Value.IsEmpty)
					fieldId = table.Schema.CaptionFieldId;
				card.Dispatcher.BeginInvoke((Action)(() => {
					// CellUpdatingまで来ない
					card.DoActive(fieldId.Value);
				}), System.Windows.Threading.DispatcherPriority.Loaded);
			}
			return card;
		}

		/// <summary>
		/// <see cref="ICardBinder"/> 経由でカードを開く場合のみ正常判定を検知してエラーを通知する
		/// </summary>
		internal bool EnsureBinderConsistency(CardRecordListBinder? binder, ITable table, RecordId recordId)
		{
			// Only a binder for this same table with a real record is moved; its warning text is
			// shown and aborts the open.
			if(binder == null || binder.Table != table || recordId.IsEmpty)
				return true;

			var warning = binder.CardMoveRecordTo(recordId);
			if(warning != null)
				_uiGlobal.ShowMessage(warning!, "レコード切り替え", MessageBoxButton.OK);

			return warning == null;
		}

		private CardWindow? OpenInternal(ITable table, RecordId recordId, int layoutIndex,
					Action<ICard>? initializeAction, bool initLayout, IRootRecord? contentRecord, ICardBinder? binder)
		{
			using(Db.BeginAccessLock()) {
				if(table.IsDeleted)
					return null;

				_uiGlobal.HoverPopupKeyState.HidePopup();

				// For a deleted record a new empty-id card is created with contentRecord as its
				// initial content. When contentRecord is given for an existing id, the user must
				// confirm first.
				if(table.GetRecord(recordId).IsDeleted) {
					if(contentRecord != null && !recordId.IsEmpty) {
						if(_uiGlobal.ShowMessage("対象のレコードは既に削除されています。新規追加しますか？", OpeningCaption,
															MessageBoxButton.OKCancel) != MessageBoxResult.OK)
							return null;
					}

					var newCard = CreateCard(table, RecordId.Empty, layoutIndex, initializeAction, initLayout, contentRecord);
					_cardList.Add(newCard);

					if(contentRecord != null && !Editing(newCard, null)) {
						_cardList.Remove(newCard);
						return null;
					}
					return newCard.ShowCard() ? newCard : null;
				}

				// initLayout skips the lookup, so a reopen always builds a fresh window with the
				// reset layout.
				var card = initLayout ? null : FindCard(table, recordId, binder);
				if(card == null) {
					card = CreateCard(table, recordId, layoutIndex, initializeAction, initLayout, null);
					_cardList.Add(card);

					if(contentRecord != null && !Editing(card, contentRecord)) {
						_cardList.Remove(card);
						return null;
					}
					return card.ShowCard() ? card : null;
				}
				else { 
					// An existing card receives the content record through the same editing path
					// and is then activated instead of shown again.
					if(contentRecord != null && !Editing(card, contentRecord))
						return null;
					card.BeginActivate();
				}
				return card;
			}
		}

		private CardWindow? FindCard(ITable table, RecordId recordId, ICardBinder? binder)
		{
			// Empty ids never match, so each new-record request gets its own window.
			if(recordId.IsEmpty)
				return null;

			CardWindow? found = null;
			// A binder-bound card matches only the same binder, table and record, and is returned
			// at once. Unbound cards match on table and record, and the last match in the list
			// wins.
			foreach(var card in _cardList) {
				if(card.CardRecordListBinder != null) {
					// binder経由で開くカードは専用のカードと紐づける
					if(binder != card.CardRecordListBinder || card.Table != table || card.RecordId != recordId)
						continue;
					return card;
				}
				if(card.Table == table && card.RecordId == recordId)
					found = card;
			}
			return found;
		}

		private bool Editing(CardWindow card, IRootRecord? contentRecord)
		{
			// A card that is already being edited rejects new content with a message.
			if(!card.IsNoEdit) {
				_uiGlobal.ShowMessage("レコードは編集中です。", OpeningCaption, MessageBoxButton.OK);
				return false;
			}

			// The edit context is disposed only after Refresh, so the refreshed view shows the
			// applied content.
			using(var context = card.CellEditing(null, contentRecord)) {
				if(context.IsError)
					return false;

				if(contentRecord != null)
					card.Refresh();
			}
			return true;
		}

		[Conditional("DEBUG")]
		private static void VerifyContentRecord(IRootRecord record, IRootRecord contentRecord)
		{
		}

		private CardWindow CreateCard(ITable table, RecordId recordId, int layoutIndex,
					Action<ICard>? initializeAction, bool initLayout, IRootRecord? initialContentRecord)
		{
			var layoutParam = _propertyLayoutManager.GetCardPropertyLayoutParam(table.Id, layoutIndex, initLayout);

			var initialCardLocationRequest = !_locationDirectedCardSet.Contains(table.Id);

			var card = new CardWindow(_uiGlobal, table, recordId, layoutParam, initialCardLocationRequest, initialContentRecord);
			_locationDirectedCardSet.Add(table.Id);

			card.Closing += Closing;
			card.Closed += Closed;

			// The initializer runs before the card is shown, followed by a Refresh to reflect its
			// changes.
			if(initializeAction != null) {
				initializeAction(card);
				card.Refresh();
			}
			return card;
		}

		private void Closing(object? sender, CancelEventArgs e)
		{
			// If another handler has already cancelled the close, nothing is saved.
			if(e.Cancel)
				return;
			var card = (CardWindow)sender!;

			// レイアウトの保存のため
			if(card.WindowState == WindowState.Maximized)
				card.WindowState = WindowState.Normal;

			// The layout is not saved while it is being edited.
			if(!card.IsLayoutEditing)
				_layoutKeeper.SetCardLayoutContent(card.TableId, card.GetLayoutContent(), card.LayoutIndex);    // カードを閉じる時、位置を保存する
		}

		private void Closed(object? sender, EventArgs e)
		{
			var card = (CardWindow)sender!;
			card.Closing -= Closing;
			card.Closed -= Closed;

			_cardList.Remove(card);
			_locationDirectedCardSet.Remove(card.TableId);

			// The card is already out of the list, so OpenInternal cannot find it and creates a
			// new window. No binder or content is carried over.
			var reopenRequest = card.ReopeningRequest;
			if(reopenRequest != null) {
				OpenInternal(card.Table, card.RecordId, reopenRequest.LayoutIndex, null, reopenRequest.InitLayout, null, null);
			}
		}

		public int GetCardCount() => _cardList.Count;

		public bool HasDataToCommit() => _cardList.Any(card => card.HasDataToCommit());

		public void LostEditLock()
		{
			foreach(var card in _cardList)
				card.LostEditLock();
		}

		public async Task<EditingResult> CommitDataAsync()
		{
			// A snapshot is used because the list can change during the awaits. The loop stops at
			// the first failure, so later cards are not committed.
			foreach(var card in _cardList.ToArray()) {    // 全開したたカードの保存
				var result = await card.CommitDataAsync();
				if(!result.IsSuccess) {
					card.CommitErrorProcess(result);
					return result;
				}
			}
			return EditingResult.Success();
		}

		/// <summary>現在オープン中のすべてのカードを一時的に指定したズームに変更する</summary>
		public void SetZoomAll(int zoom)
		{
			foreach(var card in _cardList)
				card.SetZoomDataGrids(zoom);
		}

		public void CloseAll()
		{
			// The list is copied because each closed card removes itself in Closed.
			foreach(var card in _cardList.ToArray())
				card.ForciblyClose();
		}
	}
}
