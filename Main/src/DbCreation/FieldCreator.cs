/*
 * Builds one table's root-level schema. Most Add methods forward to a root ChildFieldCreator made
 * from the table's root band. FieldCreator itself records which field becomes the caption and
 * collects actions to run at the end. Dispose is the finishing step and must follow all field
 * additions. It disposes the root creator, sets the caption field and runs the queued actions
 * once. It then rebuilds calculation properties and moves still-failing formulas into the
 * setting's DeferredFormulas.
 */
using System;
using System.Collections.Generic;
using DataStructure;
using DataStructure.Calculation;
using DataStructure.Util;

namespace Main.DbCreation {
    public class FieldCreator : IDisposable {
        private readonly ITable _table;
        private readonly Main.DbCreation.CreationSetting _setting;
        /// <summary>
        /// Filled by AddFinalAction. Dispose runs them in insertion order after the caption is set,
        /// then clears the list so they never run twice.
        /// </summary>
        private readonly List<Action> _finalActionList = new List<Action>();
        
        public ITable Table => _table;
        public IDatabase Db => _table.Db;
        public Main.DbCreation.ChildFieldCreator RootFieldCreator => _rootCreator;
        public Main.DbCreation.CreationSetting Setting => _setting;
        
        private readonly Main.DbCreation.ChildFieldCreator _rootCreator;
        /// <summary>
        /// Null until a field is added with isSortKey; Dispose then falls back to index 0, the
        /// first root field.
        /// </summary>
        private int? _captionFieldIndex;

        public FieldCreator(ITable table,Main.DbCreation.CreationSetting setting) {
            _table = table;
            _setting = setting;
            _rootCreator = new Main.DbCreation.ChildFieldCreator(this,table.GetRootBand());
        }
        
        public bool HasTable(Main.DbCreation.CreationTable creationTable) => _setting.HasTable(creationTable);

        public IField Add(string name,DataType dataType = DataType.ShortText, DataFormat dataFormat = DataFormat.None,
            bool isMulti = false, bool isNotEmpty = false, bool unique = false,
            Main.DbCreation.CreationValueList? listType = null, object defaultValue = null, ValueKind initialKind = ValueKind.None,
            FunctionButtonType button = FunctionButtonType.None,bool isSortKey=false) {
            // The sort key is the caption field (the record's name). The index is taken before
            // Add, so it points at the field about to be added; a later one replaces an earlier one.
            if(isSortKey) {
                _captionFieldIndex = _rootCreator.Fields.Count;
            }
            return _rootCreator.Add(name, dataType, dataFormat, isMulti, isNotEmpty, unique, listType,
                defaultValue, initialKind, button);
        }

        public IField AddTableLink(string name,Main.DbCreation.CreationTable creationLinkTable, string linkFieldName = null, string sourceFieldName = null) {
            return _rootCreator.AddTableLink(name, creationLinkTable, linkFieldName, sourceFieldName);
        }

        public IField AddAutoLink(string name, Main.DbCreation.CreationTable creationLinkTable, string linkFieldName, string sourceFieldName) {
            return _rootCreator.AddAutoLink(name, creationLinkTable, linkFieldName, sourceFieldName);
        }

        public IField AddAutoLink(string name,ITable linkTable, FieldId linkFieldId, string sourceFieldName) {
            return _rootCreator.AddAutoLink(name, linkTable, linkFieldId, sourceFieldName);
        }

        public IField AddCalculation(string name,string calculationFormula) {
            // Goes to the root creator directly, so the sort-key handling in Add does not apply.
            // The formula is checked only later, in Dispose.
            var field = _rootCreator.Add(name, DataType.Calculation);
            field.CalculationFormula = calculationFormula;
            return field;
        }

        public Main.DbCreation.ChildFieldCreator AddBand(string name) {
            return _rootCreator.AddBand(name);
        }

        public void AddFinalAction(Action action) {
            _finalActionList.Add(action);
        }
        
        //------------

        public void Dispose() {
            // The root creator is finished before its Fields are read for the caption id.
            _rootCreator.Dispose();
            // With no sort key the first root field becomes the caption. If the third Add had
            // isSortKey, index 2 is used. At least one root field must exist.
            var index = _captionFieldIndex ?? 0;
            _table.Schema.CaptionFieldId = _rootCreator.Fields[index].Id;
            _finalActionList.ForEach(action => action.Invoke());
            _finalActionList.Clear();
            // Rebuilt after the final actions, which may have changed the schema, so the formula
            // error check below sees the current fields.
            _table.Schema.ClearCalculationProperty();
            _table.Schema.SetCalculationProperty(null);
            // A formula that refers to a table made later cannot resolve yet: it is put off with a
            // blank formula, and CreateTables sets it once every table exists.
            _table.Schema.ProcessFields(field => {
                if(field.GetCalculationFormulaError() == null) return;
                _setting.DeferredFormulas.Add((_table, field.Id, field.CalculationFormula));
                field.CalculationFormula = "\"\"";
            });
            // Rebuilt again because each failing formula was just replaced with an empty string
            // literal.
            _table.Schema.ClearCalculationProperty();
            _table.Schema.SetCalculationProperty(null);
        }
    }
}
