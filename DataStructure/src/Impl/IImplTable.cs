/*
 * Internal table contract that can also be enumerated over its root records. It exposes link and
 * uniqueness managers and a settable record order. It also creates schemas from serialized
 * content, creates new records, and assigns deserialized records.
 */
using System.Collections.Generic;
using DataStructure.RecordOrdering;
using DataStructure.Serialization;

namespace DataStructure.Impl
{
    internal interface IImplTable : ITable, IEnumerable<IRootRecord>
    {
        LinkManager LinkManager { get; }
        UniqManager UniqManager { get; }
        RecordOrder RecordOrder { get; set; } // レコードの並べ替え
        IImplSchema CreateSchema(SchemaContent content);
        IImplRootRecord NewRecord();
        void AssignDeserializedRecord(IImplRootRecord rootRecord);
    }
}
