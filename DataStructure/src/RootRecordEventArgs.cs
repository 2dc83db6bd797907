/*
 * Event data holding a root record; RecordId falls back to RecordId.Empty when the record is null.
 */
using System;

namespace DataStructure {
    public class RootRecordEventArgs : EventArgs {
        public IRootRecord RootRecord {
            get;
        }
        public RecordId RecordId => RootRecord?.Id ?? RecordId.Empty;
        public RootRecordEventArgs(IRootRecord record) {
            RootRecord = record;
        }
    }
}
