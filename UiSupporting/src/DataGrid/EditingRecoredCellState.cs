/*
 * Records, for each pair of record and field id, whether calculation auto-input mode is on, and
 * returns null for pairs that were never set. A record's entries can be moved onto another record
 * while keeping the same state objects. Keys match when Record compares equal with == and FieldId
 * compares equal with ==.
 */
using System.Collections.Generic;
using System.Linq;
using DataStructure;

namespace UiSupporting.DataGrid
{
    internal class EditingRecordCellState
    {
        private class Key
        {
            public IRecord Record { get; }
            public FieldId FieldId { get; }

            public Key(IRecord record, FieldId fieldId)
            {
                Record = record;
                FieldId = fieldId;
            }

            /// <summary>
            /// XOR of both hashes, so keys that are equal in Equals also share a hash code.
            /// </summary>
            public override int GetHashCode()
            {
                return Record.GetHashCode() ^ FieldId.GetHashCode();
            }

            public override bool Equals(object obj)
            {
                var other = obj as Key;
                if (other == null) return false;
                return other.Record == Record && other.FieldId == FieldId;
            }
        }

        private class State
        {
            public bool? CalculationAutoInputMode { get; set; }
        }

        private readonly Dictionary<Key, State> _stateDic = new Dictionary<Key, State>();

        public void SetCalculationAutoInputMode(IRecord record, FieldId fieldId, bool mode)
        {
            var key = new Key(record, fieldId);
            State state;
            // A State is created and stored only on first use, so an existing entry is updated in
            // place.
            if (!_stateDic.TryGetValue(key, out state)) _stateDic[key] = state = new State();
            state.CalculationAutoInputMode = mode;
        }

        public bool? GetCalculationAutoInputMode(IRecord record, FieldId fieldId)
        {
            var key = new Key(record, fieldId);
            State state;
            // Null when the pair has no entry.
            return _stateDic.TryGetValue(key, out state) ? state.CalculationAutoInputMode : null;
        }

        public void ChangeKeyRecord(IRecord srcRecord, IRecord destRecord) 
        {
            // A null source matches nothing, so the method leaves the dictionary unchanged.
            if (srcRecord == null) return;
            // The snapshot lets entries be removed and added inside the loop without breaking the
            // dictionary's enumeration.
            foreach (var src in _stateDic.ToArray())
            {
                var key = src.Key;
                if (key.Record != srcRecord) continue;
                _stateDic.Remove(key);
                var destKey = new Key(destRecord, key.FieldId);
                // Any entry that destRecord already has for the same field is overwritten by the
                // moved state.
                _stateDic[destKey] = src.Value;
            }
        }
    }
}
