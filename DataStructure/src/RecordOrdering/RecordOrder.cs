/*
 * Ranks record ids by a given order and sorts record id arrays by that rank. The constructor
 * copies the ids into OrderedIds, keeps their largest value in MaxOrderedId and maps each id to
 * its 1-based position. GetOrderNo turns that map into the sort key. Ids above MaxOrderedId keep
 * their own value as key, so with distinct positive ids newer records follow the ordered ones. Ids
 * not above it and not listed get 0 and come first.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DataStructure.RecordOrdering
{
	internal class RecordOrder
	{
		private readonly Dictionary<int, int> _idOrderMap;
		public int[] OrderedIds { get; }
		public int MaxOrderedId { get; }

		/// <summary>
		/// ID順序情報があるか判定
		/// </summary>
		public bool HasOrderInfo => MaxOrderedId > 0;
		public RecordOrder(RecordId[] orderedIds = null)
		{
			// Leaves _idOrderMap null and MaxOrderedId 0, so HasOrderInfo is false and Sort falls
			// back to StaticSort.
			if (orderedIds == null || orderedIds.Length == 0)
			{
				OrderedIds = new int[0];
				MaxOrderedId = 0;
				return;
			}

			//IDのコピー
			var orderedIdsInt = new int[orderedIds.Length];
			//最大ID
			int maxOrderedId = 0;
			for (int i = 0; i < orderedIds.Length; i++)
			{
				var orderedId = orderedIds[i];
				orderedIdsInt[i] = orderedId.Value;
				maxOrderedId = Math.Max(maxOrderedId, orderedId.Value);
			}

			OrderedIds = orderedIdsInt;
			MaxOrderedId = maxOrderedId;

			//対応表作成
			var idOrderMap = new Dictionary<int, int>(orderedIds.Length);
			//入力順序入力
			for (int i = 0; i < orderedIds.Length; i++)
			{
				// A repeated id keeps its last position; with ids [5, 3] the map is {5:1, 3:2}.
				idOrderMap[orderedIdsInt[i]] = i + 1;
			}
			_idOrderMap = idOrderMap;
		}

		public RecordId[] GetOrderedIds(TableId tableId)
		{
			return OrderedIds.Select(id => RecordId.Get(tableId.Value, id)).ToArray();
		}

		private static void StaticSort(RecordId[] recordIds)
		{
			Array.Sort(recordIds);
		}

		/// <summary>
		/// レコードIdの配列を順番に並び替える
		/// </summary>
		public void Sort(RecordId[] recordIds)
		{
			if (!HasOrderInfo)
			{
				StaticSort(recordIds);
				return;
			}

			//並び替え用配列作成
			var indexArr = new int[recordIds.Length];
			// Example with ids [5, 3]: sorting [3, 7, 5, 4] gives keys [2, 7, 1, 0] and the result
			// [4, 5, 3, 7]. Array.Sort is not stable, so records with equal keys have no set
			// order.
			for (int i = 0; i < indexArr.Length; i++)
			{
				indexArr[i] = GetOrderNo(recordIds[i]);
			}

			//並び替え実行
			Array.Sort(indexArr, recordIds);

		}
		/// <summary>
		/// 指定レコードの順序番号を取得する
		/// </summary>
		internal int GetOrderNo(RecordId recordId)
		{
			var idInt = recordId.Value;
			//判定対象が最大のデータ番号より大きいならそのまま表示(順序情報の後に新しいデータがあることを示す）
			if (idInt > MaxOrderedId) return idInt;
			//状態変換テーブルから、順序に変換
			if (_idOrderMap != null && _idOrderMap.TryGetValue(idInt, out var orderNo)) return orderNo;
			return 0;
		}


	}
}
