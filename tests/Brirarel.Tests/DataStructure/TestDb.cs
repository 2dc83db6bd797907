using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DataStructure;
using DataStructure.Config;
using DataStructure.Serialization;

namespace Brirarel.Tests.DataStructure
{
    /// <summary>
    /// A database in a temporary folder, made and opened the way Main does it
    /// (MainContainer.CreateDatabase, DbCreator.CreateTables, DemoData's RecordCreator).
    /// </summary>
    internal sealed class TestDb : IDisposable
    {
        public string Dir { get; }
        public IDatabase Db { get; private set; }

        public TestDb(Restriction restriction = null)
            : this(Path.Combine(Path.GetTempPath(), "ds-test-" + Guid.NewGuid().ToString("N")), restriction, false)
        {
        }

        private TestDb(string dir, Restriction restriction, bool load)
        {
            Dir = dir;
            Directory.CreateDirectory(Dir);
            Db = Open(restriction);
            if (load) Assert(Db.Load());
            Db.CompleteLoad(!load);
        }

        /// <summary>Opens the database already stored in the "db" folder under <paramref name="dir"/>.</summary>
        public static TestDb OpenAt(string dir)
        {
            return new TestDb(dir, null, true);
        }

        private IDatabase Open(Restriction restriction)
        {
            return DbFactoryCreator.GetDbFactory(DbFactoryCreator.Algorism.Normal)
                .CreateStandaloneDatabase(new DataSerializer(Path.Combine(Dir, "db")), restriction ?? Restriction.GetStandard(), "test-pc");
        }

        /// <summary>Saves, closes and loads the database again from its folder.</summary>
        public void Reopen()
        {
            Db.Save(true);
            Db.Close();
            Db = Open(null);
            Assert(Db.Load());
            Db.CompleteLoad();
        }

        private static void Assert(bool ok)
        {
            if (!ok) throw new InvalidOperationException("load failed");
        }

        public ITransaction Begin()
        {
            var lockResult = Db.EditLockAsync().Result;
            return Db.CreateTransaction(lockResult.LockNo);
        }

        /// <summary>Adds a table whose root band holds the given fields (name, type, formula).</summary>
        public ITable AddTable(string name, params (string Name, DataType Type, string Formula)[] fields)
        {
            return AddTable(name, null, fields);
        }

        /// <summary>
        /// Adds a table as DbCreator does with its FieldCreator; <paramref name="extend"/> (like its final
        /// actions) may set more on the root fields and add child bands (<see cref="AddBand"/>) before the
        /// formulas are set up.
        /// </summary>
        public ITable AddTable(string name, Action<ITable, IList<IField>> extend, params (string Name, DataType Type, string Formula)[] fields)
        {
            var transaction = Begin();
            ITable table;
            using (Db.BeginAccessLock())
            {
                table = transaction.Db.CreateTable();
                table.Name = name;
                var list = CreateFields(table, fields);
                table.GetRootBand().SetFields(list);
                extend?.Invoke(table, list);
                table.Schema.CaptionFieldId = list[0].Id;
                table.Schema.ClearCalculationProperty();
                table.Schema.SetCalculationProperty(null);
                transaction.AddingTable(table);
            }
            Db.Commit(transaction);
            return Db.FindTable(name);
        }

        /// <summary>Adds a child band under the root band, as ChildFieldCreator.AddBand does.</summary>
        public static IBand AddBand(ITable table, string name, params (string Name, DataType Type, string Formula)[] fields)
        {
            var band = table.CreateBand();
            band.Name = name;
            table.Schema.AddBand(band);
            table.GetRootBand().AddChild(band);
            band.SetFields(CreateFields(table, fields));
            return band;
        }

        private static IList<IField> CreateFields(ITable table, (string Name, DataType Type, string Formula)[] fields)
        {
            return fields.Select(f =>
            {
                var field = table.CreateField();
                field.Name = f.Name;
                field.DataType = f.Type;
                if (f.Formula != null) field.CalculationFormula = f.Formula;
                return field;
            }).ToList();
        }

        /// <summary>Adds a field to a stored table, as FieldDefinitionWindow edits a copy of its schema and commits it.</summary>
        public void AddField(string tableName, string name, DataType type, string formula = null)
        {
            Edit(transaction =>
            {
                var schema = Db.FindTable(tableName).Schema.Edit();
                var field = CreateFields(schema.Table, new[] { (name, type, formula) })[0];
                schema.RootBand.SetFields(schema.RootBand.GetFields().Concat(new[] { field }).ToList());
                schema.ClearCalculationProperty();
                schema.SetCalculationProperty(null);
                transaction.UpdatingSchema(schema);
            });
        }

        /// <summary>Runs <paramref name="edit"/> in one locked transaction, checks and commits it.</summary>
        public void Edit(Action<ITransaction> edit)
        {
            var transaction = Begin();
            using (Db.BeginAccessLock())
            {
                edit(transaction);
                // As DemoData and the record editors do before committing.
                transaction.Check();
            }
            Db.Commit(transaction);
        }

        /// <summary>Adds one record per row; each row gives the values of the named fields.</summary>
        public void AddRecords(ITable table, string[] fieldNames, params object[][] rows)
        {
            Edit(transaction =>
            {
                foreach (var row in rows)
                {
                    var record = table.CreateRecord();
                    transaction.AddingRecord(table.Id, record);
                    for (int i = 0; i < fieldNames.Length; i++)
                    {
                        record.AddValueAuto(table.FindRootField(fieldNames[i]), row[i]);
                    }
                }
            });
        }

        public object[] Column(ITable table, string fieldName)
        {
            table = Db.FindTable(table.Name);
            var field = table.FindRootField(fieldName);
            return table.GetAllRecordIdList().Select(id => table.GetRecord(id).GetCell(field.Id)).ToArray();
        }

        public void Dispose()
        {
            try { Db?.Close(); } catch (Exception) { }
            try { Directory.Delete(Dir, true); } catch (Exception) { }
        }
    }
}
