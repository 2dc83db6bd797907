/*
 * Builds filter predicates over records from a tree of condition groups. Each group holds leaf
 * conditions, nested child groups and the context of how its band relates to its parent: root
 * table, child band, link field or reverse reference. GetFilterFuncInternal walks the tree and
 * turns each group's conditions and children into one AND-ed list of predicates. It then wraps
 * that list according to the group type and match mode. Equality and hashing compare the full
 * configuration, so groups can serve as comparable values.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using UtilitiesLib.Basic;

namespace DataStructure.Filter
{
    /// <summary>
    ///  检索条件组
    /// </summary>
    public class FilterConditionGroup : IEquatable<FilterConditionGroup>
    {
        #region 成员变量

        /// <summary>
        /// 类型
        /// </summary>
        private readonly GroupType _type;
        /// <summary>
        /// 显示表的对象（表类型的对象存在表格样式中）
        /// </summary>
        private readonly IBand _band;
        /// <summary>
        /// 链接表的对象（关联了其他表的表对象，比如任务，当前需要的是项目表对象，必须有此表）
        /// </summary>
        private readonly ITable _tableForLink;
        /// <summary>
        /// 链接字段的Id
        /// </summary>
        private readonly FieldId _fieldIdForLink;
        /// <summary>
        /// 被链接表的对象，如果链接表链接的是当前表，则链接类型默认为双向
        /// 如果链接的不是当前表，则需要查找当前表可能的链接类型
        /// </summary>
        private readonly ITable _linkedTable;
        /// <summary>
        /// 引用表的FifldId
        /// </summary>
        private readonly FieldId _refFieldId;
        /// <summary>
        /// 检索条件数组
        /// </summary>
        private readonly FilterCondition[] _conditions;
        /// <summary>
        /// 子检索条件组
        /// </summary>
        private readonly FilterConditionGroup[] _childGroups;
        /// <summary>
        /// 匹配方式（有些类型一致，则再继续匹配）
        /// </summary>
        private readonly FilterMatchMode _matchMode;
        /// <summary>
        /// 是否含有没关联的项目
        /// </summary>
        private readonly bool _includeNoRecord;
        /// <summary>
        /// 显示的表格（本质就是，将创建的样式对象转化为我们控制的表对象)
        /// </summary>
        public ITable Table => _band.GetTable();

        #endregion

        #region 构造函数

        /// <summary>
        /// 创建一个根据文字检索的检索条件组
        /// </summary>
        /// <param name="rootField"></param>
        /// <param name="texts"></param>
        /// <returns></returns>
        public static FilterConditionGroup CreateRootTextEquals(IField rootField, params string[] texts)
        {
            // The whole array of texts becomes a single multi-text Equals condition on the root
            // field, and the group is bound to that field's band.
            var condition = FilterCondition.CreateMultiText(rootField.Id, FilterOperator.Equals, false, texts);
            FilterCondition[] conditions = { condition };
            return new FilterConditionGroup(rootField.Band, conditions);
        }

        /// <summary>
        /// 根组的聚合类型为any
        /// </summary>
        /// <param name="rootBand"></param>
        /// <param name="conditions"></param>
        public FilterConditionGroup(IBand rootBand, FilterCondition[] conditions) : this(GroupType.Root, rootBand, conditions,
            new FilterConditionGroup[0], null, FieldId.Empty, null, FieldId.Empty, FilterMatchMode.Any, false)
        {

        }

        /// <summary>
        /// Full constructor used for every group type; which link or reference fields matter
        /// depends on type, and unused ones are passed as null or FieldId.Empty.
        /// </summary>
        public FilterConditionGroup(GroupType type, IBand band, FilterCondition[] conditions, FilterConditionGroup[] childGroups,
            ITable tableForLink, FieldId fieldIdForLink,
            ITable linkedTable,  FieldId refFieldId, 
            FilterMatchMode matchMode, bool includeNoRecord)
        {
            // Arrays are stored as given, not copied; GetFilterFuncInternal enumerates both
            // _conditions and _childGroups, so they must be non-null by then.
            _type = type;
            _band = band;
            _tableForLink = tableForLink;
            _fieldIdForLink = fieldIdForLink;
            _linkedTable = linkedTable;
            _refFieldId = refFieldId;
            _conditions = conditions;
            _childGroups = childGroups;
            _matchMode = matchMode;
            _includeNoRecord = includeNoRecord;
        }

        #endregion

        #region IsEquals/HasFilterCondition/GetXXX

        /// <summary>
        /// 是否含有有效的检索条件
        /// </summary>
        /// <returns></returns>
        public bool HasFilterCondition()
        {
            // A group counts as having conditions only when at least one leaf or child yields a
            // predicate, after the deleted-table and schema checks.
            return GetFilterFunc() != null;
        }

        /// <summary>
        /// 返回一个根据链接过滤出来的根组对象的委托
        /// </summary>
        /// <returns></returns>
        internal Func<IRootRecord, bool> GetFilterFunc()
        {
            // The predicate built over IRecord is returned as a Func over IRootRecord through
            // delegate parameter contravariance.
            return GetFilterFuncInternal();
        }
        
        /// <summary>
        /// Returns null instead of an always-true predicate when the group cannot filter; a parent
        /// then simply drops this group from its list.
        /// </summary>
        private Func<IRecord, bool> GetFilterFuncInternal()
        {
            //删除之后
            if (Table.IsDeleted)
            {
                // A deleted table makes the whole subtree contribute nothing.
                return null;
            }
            // The band is looked up again in its schema, so a band removed from the schema
            // disables the group even if the object is still held.
            if (_band.Schema.GetBand(_band.Id) == null)
            {
                return null;
            }

            // Leaf conditions that yield no predicate are skipped rather than treated as false.
            var funcList = _conditions.Select(condition => condition.GetFilterFunc(_band)).Where(func => func != null).
                    ToList();
            // Child groups recurse first and add their wrapped predicates to the same list, so
            // they are AND-ed with this group's own conditions.
            funcList.AddRange(_childGroups.Select(childGroup => childGroup.GetFilterFuncInternal()).Where(func => func != null));
            // Empty after filtering, such as no conditions and all children null, means this group
            // imposes no filter.
            if (funcList.Count == 0)
            {
                return null;
            }

            // The captured funcList is shared by the returned closure, so it is evaluated on each
            // call rather than precomputed.
            switch (_type)
            {
                // Root ignores _matchMode and _includeNoRecord: a record passes only if every
                // predicate in the list accepts it.
                case GroupType.Root:
                    return rootRecord =>
                    {
                        return funcList.All(func => func(rootRecord));
                    };
                // The child band is reached through the parent record at evaluation time, not
                // through a stored table.
                case GroupType.ChildBand:
                    return GetFilterFuncForChildBand(_band.Id, _matchMode, _includeNoRecord, funcList);
                // The link field is resolved on _tableForLink; if it is gone or no longer a link,
                // the group is dropped.
                case GroupType.LinkField:
                    var fieldIdForLink = _fieldIdForLink;
                    var linkField = _tableForLink.GetField(fieldIdForLink);
                    if (linkField == null || !linkField.IsLink())
                    {
                        return null;
                    }

                    return GetFilterFuncForLinkField(fieldIdForLink, linkField.IsMultiValue, Table,
                        _matchMode, _includeNoRecord, funcList);
                // The reference is used only when the linked table's ref dictionary, keyed by this
                // group's table id, still contains _refFieldId; otherwise the group is dropped.
                case GroupType.RefTable:
                    var refTable = Table;
                    Dictionary<FieldId, FieldId> refDic;
                    // Both lookups must succeed; TryGetValue guards against a missing table entry
                    // before the field check.
                    if (_linkedTable.GetLinkRefDictionary().TryGetValue(refTable.Id, out refDic) && refDic.ContainsKey(_refFieldId))
                    {
                        return GetFilterFuncForRefTable(refTable, _refFieldId, _matchMode, _includeNoRecord, funcList);
                    }
                    return null;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Any match mode other than Any falls through to the All branch below.
        /// </summary>
        private static Func<IRecord, bool> GetFilterFuncForChildBand(BandId bandId, FilterMatchMode matchMode,
            bool includeNoRecord,
            List<Func<IRecord, bool>> funcList)
        {
            //匹配类型为，任意（如果一个项目有任意一个子任务符合条件，则满足）
            if (matchMode == FilterMatchMode.Any)
            {
                // Example: a parent with three child records where one passes every predicate
                // gives true under Any; with zero children or no child table the result is
                // includeNoRecord.
                return parentRecord =>
                {
                    var childTable = parentRecord.GetChildTable(bandId);
                    if (childTable == null || childTable.GetRecordCount() == 0)
                    {
                        return includeNoRecord;
                    }
                    return childTable.Any(record => funcList.All(func => func(record)));
                };
            }
            // Under All the same three children with one match give false. Empty children still
            // return includeNoRecord instead of the vacuous true of All.
            return parentRecord =>
            {
                var childTable = parentRecord.GetChildTable(bandId);
                if (childTable == null || childTable.GetRecordCount() == 0)
                {
                    return includeNoRecord;
                }
                return childTable.All(record => funcList.All(func => func(record)));
            };
        }

        /// <summary>
        /// Target records are looked up in the table passed in, this group's own table, not in the
        /// link field's table.
        /// </summary>
        private static Func<IRecord, bool> GetFilterFuncForLinkField(FieldId fieldIdForLink, bool isMulti, ITable table, 
            FilterMatchMode matchMode, bool includeNoRecord, IEnumerable<Func<IRecord, bool>> funcList)
        {
            // A single-valued link has one target, so matchMode is irrelevant there and only the
            // includeNoRecord fallback applies.
            if (!isMulti)
            {
                return parentRecord =>
                {
                    var v = parentRecord.GetCell(fieldIdForLink);
                    if (v == null)
                    {
                        return includeNoRecord;
                    }
                    // The cell value of a single link is expected to be one RecordId; a deleted
                    // target counts like an empty cell.
                    var recordId = (RecordId)v;
                    var record = table.GetRecord(recordId);
                    if (record.IsDeleted)
                    {
                        return includeNoRecord;
                    }
                    return funcList.All(func => func(record));
                };
            }

            // Multi-valued cells are RecordId arrays; Any needs one live target passing all
            // predicates.
            if (matchMode == FilterMatchMode.Any)
            {
                return parentRecord =>
                {
                    var v = parentRecord.GetCell(fieldIdForLink);
                    if (v == null)
                    {
                        return includeNoRecord;
                    }
                    var recordIds = (RecordId[])v;
                    // Deleted targets are removed before matching. Example: ids [a, b, c] with b
                    // deleted evaluates only a and c, and if all three were deleted the result is
                    // includeNoRecord.
                    var records = recordIds.Select(table.GetRecord).Where(record => !record.IsDeleted).ToArray();
                    if (records.Length == 0)
                    {
                        return includeNoRecord;
                    }
                    return records.Any(record => funcList.All(func => func(record)));
                };
            }
            return parentRecord =>
            {
                var v = parentRecord.GetCell(fieldIdForLink);
                if (v == null)
                {
                    return includeNoRecord;
                }
                var recordIds = (RecordId[])v;
                var records = recordIds.Select(table.GetRecord).Where(record => !record.IsDeleted).ToArray();
                if (records.Length == 0)
                {
                    return includeNoRecord;
                }
                return records.All(record => funcList.All(func => func(record)));
            };
        }

        /// <summary>
        /// Works in the reverse direction from a link field: it collects records of refTable whose
        /// refFieldId points at the parent, via the parent's link-reference lookup.
        /// </summary>
        private static Func<IRecord, bool> GetFilterFuncForRefTable(ITable refTable, FieldId refFieldId, FilterMatchMode matchMode,
            bool includeNoRecord,
            IEnumerable<Func<IRecord, bool>> funcList)
        {

            var refTableId = refTable.Id;
            if (matchMode ==FilterMatchMode.Any)
            {
                return parentRecord =>
                {
                    // The refTableId and refFieldId captured outside the closure pick which
                    // incoming references are gathered.
                    var refRecordIds = (parentRecord as IRootRecord).GetLinkRefRecordIds(refTableId, refFieldId, false);
                    if (refRecordIds.Count == 0)
                    {
                        return includeNoRecord;
                    }

                    // An empty id list and a list whose records are all deleted both fall back to
                    // includeNoRecord, in the same way as the link-field case.
                    var refRootRecords = refRecordIds.Select(refTable.GetRecord).Where(record => !record.IsDeleted).ToArray();
                    if (refRootRecords.Length == 0)
                    {
                        return includeNoRecord;
                    }

                    return refRootRecords.Any(record => funcList.All(func => func(record)));
                };
            }
            return parentRecord =>
            {
                var refRecordIds = (parentRecord as IRootRecord).GetLinkRefRecordIds(refTableId, refFieldId, false);
                if (refRecordIds.Count == 0)
                {
                    return includeNoRecord;
                }

                var refRootRecords = refRecordIds.Select(refTable.GetRecord).Where(record => !record.IsDeleted).ToArray();
                if (refRootRecords.Length == 0)
                {
                    return includeNoRecord;
                }

                return refRootRecords.All(record => funcList.All(func => func(record)));
            };
        }

        /// <summary>
        /// Tables and the band are compared with interface ==, which is reference equality, while
        /// the hash uses their Ids; equal references always have equal Ids, so the contract holds.
        /// </summary>
        public bool Equals(FilterConditionGroup other)
        {
            if (other == null)
            {
                return false;
            }
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            // Child groups compare through ArrayEquals, which recurses into this Equals for nested
            // groups.
            return _type == other._type && _band == other._band && _tableForLink == other._tableForLink &&
                   _fieldIdForLink == other._fieldIdForLink && _linkedTable == other._linkedTable &&
                   _refFieldId == other._refFieldId &&
                   ObjectUtility.ArrayEquals(_conditions, other._conditions) &&
                   ObjectUtility.ArrayEquals(_childGroups, other._childGroups) &&
                   _matchMode == other._matchMode &&
                   _includeNoRecord == other._includeNoRecord;
        }

        /// <summary>
        /// The exact runtime-type check makes an instance of a derived type unequal to a base
        /// instance, even with identical fields.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            // Comparing GetType() on both sides keeps equality symmetric when subclasses are
            // involved.
            if (obj.GetType() != GetType())
            {
                return false;
            }
            return Equals((FilterConditionGroup)obj);
        }

        /// <summary>
        /// Folds each field with the usual multiply-by-397-and-XOR pattern; unchecked lets the
        /// multiplication wrap instead of throwing on overflow.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = (int)_type;
                hashCode = (hashCode * 397) ^ (_band?.Id.GetHashCode() ?? 0);
                hashCode = (hashCode * 397) ^ (_tableForLink?.Id.GetHashCode() ?? 0);
                hashCode = (hashCode * 397) ^ _fieldIdForLink.GetHashCode();
                hashCode = (hashCode * 397) ^ (_linkedTable?.Id.GetHashCode() ?? 0);
                hashCode = (hashCode * 397) ^ _refFieldId.GetHashCode();
                // Element hashes are summed, so the result does not depend on element order; two
                // arrays holding the same items in a different order hash alike.
                hashCode = (hashCode * 397) ^ (_conditions?.Aggregate(0, (h, c) => h + c.GetHashCode()) ?? 0);
                hashCode = (hashCode * 397) ^ (_childGroups?.Aggregate(0, (h, g) => h + g.GetHashCode()) ?? 0);
                hashCode = (hashCode * 397) ^ (int)_matchMode;
                hashCode = (hashCode * 397) ^ _includeNoRecord.GetHashCode();
                return hashCode;
            }
        }

        #endregion

        #region Debug

        /// <summary>
        /// With Conditional("DEBUG"), calls to these methods are removed from builds where DEBUG is
        /// not defined, along with the evaluation of their arguments.
        /// </summary>
        [Conditional("DEBUG")]
        public static void Dump(FilterConditionGroup conditionGroup)
        {
        }

        /// <summary>
        /// The database access lock is taken inside a using block, so it is released when the block
        /// ends, even if an exception is thrown.
        /// </summary>
        [Conditional("DEBUG")]
        private void Dump()
        {
            var database = _band.GetDatabase();
            using (database.BeginAccessLock())
            {
            }
        }

        /// <summary>
        /// parent is read only for LinkField groups, to resolve the link field's name on the
        /// parent's table.
        /// </summary>
        [Conditional("DEBUG")]
        private void DumpInternal(int layer, FilterConditionGroup parent)
        {
            var sb = new StringBuilder();
            // Indentation is two spaces per nesting level; layer 2 gives four spaces.
            for (var i = 0; i < layer; i++)
            {
                sb.Append("  ");
            }
            if (_type != GroupType.Root)
            {
                switch (_type)
                {
                    case GroupType.ChildBand:
                        sb.AppendFormat("child({0})", _band.Name);
                        break;
                    case GroupType.LinkField:
                        var linkField = parent.Table.GetField(_fieldIdForLink);
                        // The doubled braces print literal braces, so a link field F into table T
                        // renders as link[F]->{T}.
                        sb.AppendFormat("link[{0}]->{{{1}}}", linkField.GetName(), Table.Name);
                        break;
                    case GroupType.RefTable:
                        var refField = Table.GetField(_refFieldId);
                        sb.AppendFormat("ref{{{0}[{1}]}}", Table.Name, refField.GetName());
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
                // The match mode's enum name follows the label, and a trailing "0" marks groups
                // that include records with no related rows, giving for example child(B)Any0.
                sb.Append(_matchMode);
                if (_includeNoRecord)
                {
                    sb.Append("0");
                }
                sb.Append(" ");
            }
            foreach (var condition in _conditions)
            {
                sb.Append(" ");
            }

            foreach (var childGroup in _childGroups)
            {
            }
        }

        #endregion
    }
}
