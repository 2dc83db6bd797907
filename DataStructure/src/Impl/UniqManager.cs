/*
 * UniqManager keeps, for each uniq field that is not calculated, a dictionary from a field value
 * to the id of the root record that holds it, across the whole band tree. Renew builds a
 * UniqTraverser tree from the root band and fills _allDic with empty dictionaries. Until Renew
 * finds a uniq field, AddValues, DeleteValues and Check do nothing. Check validates a batch of
 * updates against these dictionaries without changing them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UtilitiesLib.Basic;

namespace DataStructure.Impl
{
	internal class UniqManager
	{
		private readonly Dictionary<FieldId, UniqDictionary> _allDic = new Dictionary<FieldId, UniqDictionary>();
		private readonly IImplTable _table;
		private UniqTraverser _traverser;

		public UniqManager(IImplTable table)
		{
			_table = table;
		}

		public void Clear()
		{
			_allDic.Clear();
			_traverser = null;
		}

		public bool Renew(ISchema? schema = null)
		{
			Clear();
			if (schema == null) {
				schema = _table.Schema;
			}

			var top = schema.RootBand;
			_traverser = CreateTraverser(schema, top, _allDic);

			// False means no band holds a uniq field, so later calls are no-ops.
			return _traverser != null;
		}

		public UniqDictionary? GetUniqDictionary(FieldId fieldId)
		{
			_allDic.TryGetValue(fieldId, out var dic);
			return dic;
		}

		public RecordId GetRecordId(FieldId fieldId, object value)
		{
			// Null values and untracked fields both give RecordId.Empty.
			if (value == null) {
				return RecordId.Empty;
			}

			var dic = GetUniqDictionary(fieldId);
			if (dic == null) {
				return RecordId.Empty;
			}

			return dic.TryGetValue(value, out var recordId) ? recordId : RecordId.Empty;
		}

		public IEnumerable<object> GetUniqValues(FieldId fieldId)
		{
			return _allDic.TryGetValue(fieldId, out var dic) ? dic.Keys : ConstData.EmptyObjects;
		}

		/// <summary>
		/// Recursive: a band gets a traverser only if it or a descendant has a uniq field. The
		/// dictionary is filled as a side effect.
		/// </summary>
		private static UniqTraverser? CreateTraverser(ISchema schema, IBand band, Dictionary<FieldId, UniqDictionary> dic)
		{
			var ps = band.FieldIds
				.Select(fieldId => new { fieldId, field = band.GetField(fieldId) })
				.Where(a => a.field != null && a.field.IsUniq && !a.field.IsCalculated())
				.Select(a => CreateParamAndUpdateDic(a.field!, dic))
				.ToArray();

			var children = band.ChildIds
				.Select(bandId => new { bandId, childTraverser = CreateTraverser(schema, schema.GetBand(bandId)!, dic) })
				.Where(a => a.childTraverser != null)
				.Select(a => a.childTraverser!)
				.ToArray();

			return (ps.Length == 0 && children.Length == 0) ? null : new UniqTraverser(band.Id, ps, children);
		}

		private static UniqTraverser.Param CreateParamAndUpdateDic(IField field, Dictionary<FieldId, UniqDictionary> dic)
		{
			var fieldId = field.Id;
			var uniqDic = new UniqDictionary();
			dic[fieldId] = uniqDic;
			return new UniqTraverser.Param(fieldId, field.IsMultiValue, uniqDic);
		}

		public void AddValues(IRootRecord rootRecord)
		{
			if (_traverser == null) {
				return;
			}

			var recordId = rootRecord.Id;
			// Values from child bands are also keyed to the root record's id, not the child
			// record's.
			_traverser.Traverse(rootRecord, (record, param) => { AddValueInternal(recordId, record, param); });
		}

		private void AddValueInternal(RecordId recordId, IRecord record, UniqTraverser.Param param)
		{
			var value = record.GetCell(param.FieldId);
			if (value == null) {
				return;
			}

			if (param.IsMultiValue) {
				var values = (Array)value;
				var uniqDic = param.UniqDictionary;
				foreach (var v in values) {
					if (v != null) {
						CheckValue(uniqDic, v, record, param.FieldId);
						AddUniqValue(uniqDic, v, recordId);
					}
				}
			} else {
				CheckValue(param.UniqDictionary, value, record, param.FieldId);
				AddUniqValue(param.UniqDictionary, value, recordId);
			}
		}

		private static void AddUniqValue(UniqDictionary uniqDic, object value, RecordId recordId)
		{
			try {
				// A duplicate key that reaches Add is reported as a DbFatalException.
				uniqDic.Add(value, recordId);
			} catch (ArgumentException e) {
				throw new DbFatalException($"uniq value adding error ({value}, {recordId})", e);
			}
		}

		private void CheckValue(UniqDictionary uniqDic, object value, IRecord record, FieldId fieldId)
		{
			if (_table == null) {
				if (uniqDic.ContainsKey(value)) {
					throw new UniqErrorException(value, record, fieldId);
				}
			}
		}

		public void DeleteValues(IRootRecord rootRecord)
		{
			if (_traverser == null) {
				return;
			}

			_traverser.Traverse(rootRecord, DeleteValueInternal);
		}

		private static void DeleteValueInternal(IRecord record, UniqTraverser.Param param)
		{
			var value = record.GetCell(param.FieldId);
			if (value == null) {
				return;
			}

			if (param.IsMultiValue) {
				var values = (Array)value;
				var uniqDic = param.UniqDictionary;
				foreach (var v in values) {
					if (v != null) {
						uniqDic.Remove(v);
					}
				}
			} else {
				param.UniqDictionary.Remove(value);
			}
		}

		/// <summary>
		/// The records being removed, and the updated records that already have ids, have their
		/// current values treated as released. New records with empty ids are not in this set.
		/// </summary>
		public void Check(IList<IRootRecord> updateRecords, IList<RecordId>? removeRecordIds = null)
		{
			if (_traverser == null) {
				return;
			}

			var removeIdSet = new HashSet<RecordId>();
			var setDic = new Dictionary<FieldId, HashSet<object>>();
			if (removeRecordIds != null) {
				foreach (var id in removeRecordIds) {
					if (id.IsEmpty == false) {
						removeIdSet.Add(id);
					}
				}
			}

			if (updateRecords != null) {
				foreach (var rootRecord in updateRecords) {
					var id = rootRecord.Id;
					if (id.IsEmpty == false) {
						removeIdSet.Add(id);
					}
				}

				foreach (var rootRecord in updateRecords) {
					// setDic is shared across all records in the batch, so two updated records
					// cannot claim the same value.
					_traverser.Traverse(rootRecord, (record, param) => { SetAndCheck(setDic, removeIdSet, record, param); });
				}
			}
		}

		private static void SetAndCheck(Dictionary<FieldId, HashSet<object>> setDic, HashSet<RecordId> removeIdSet, IRecord record,
			UniqTraverser.Param param)
		{
			var fieldId = param.FieldId;
			var value = record.GetCell(fieldId);
			if (value == null) {
				return;
			}

			if (!setDic.TryGetValue(fieldId, out var setValueSet)) {
				setDic[fieldId] = setValueSet = new HashSet<object>();
			}

			if (param.IsMultiValue) {
				var values = (Array)value;
				var uniqDic = param.UniqDictionary;
				foreach (var v in values) {
					if (v != null) {
						SetAndCheckValue(setValueSet, removeIdSet, uniqDic, v, record, fieldId);
					}
				}
			} else {
				SetAndCheckValue(setValueSet, removeIdSet, param.UniqDictionary, value, record, fieldId);
			}
		}

		/// <summary>
		/// A value repeated in the batch fails. An existing value fails only when its owner is not
		/// released. For example, if record 5 keeps "A" and is updated, that passes; if record 7
		/// sets "A" while record 5 holds it, that throws.
		/// </summary>
		private static void SetAndCheckValue(HashSet<object> setValueSet, HashSet<RecordId> removeIdSet, UniqDictionary uniqDic, object value,
			IRecord record, FieldId fieldId)
		{
			if (!setValueSet.Add(value)) {
				throw new UniqErrorException(value, record, fieldId);
			}

			if (!uniqDic.TryGetValue(value, out var uniqId)) {
				return;
			}

			if (removeIdSet.Contains(uniqId)) {
				return;
			}

			throw new UniqErrorException(value, record, fieldId);
		}
	}
}
