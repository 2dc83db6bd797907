/*
 * Runs record output as a series of steps. Form mapping has one step per record, and label mapping
 * has one step per sheet, with the sheet count taken from the extractor. Each step extracts data
 * while holding the database access lock. It then sets Record and Result on the shared runner and
 * calls Run outside the lock. Progress advances twice per step. Cancellation returns false, and so
 * does a runner error, which is left in Error. Finishing every step returns true. LabelArgs must
 * be set before the returned function runs.
 */
using System;
using System.Collections.Generic;
using CommonData;
using DataStructure;
using DataStructure.Calculation;
using UtilitiesLib.Basic;

namespace Main.Output.Starting
{
    internal class RecordOutputHelper
    {
        private readonly IDatabase _db;
        private readonly IList<IRootRecord> _records;
        private readonly CellDataExtractor.ExtractorArgs _extractorArgs;
        private readonly RecordOutputRunner _runner;

        private CellDataExtractor Extractor => _runner.Extractor;
        
        public CellDataExtractor.LabelArgs LabelArgs { get; set; }
        public string Error { get; private set; }
        
        public RecordOutputHelper(IDatabase db, IList<IRootRecord> records, CellDataExtractor.ExtractorArgs extractorArgs, RecordOutputRunner runner)
        {
            _db = db;
            _records = records;
            _extractorArgs = extractorArgs;
            _runner = runner;
        }

        /// <summary>
        /// The functions return a boxed bool.
        /// </summary>
        public Func<IProgress, object> GetProcessFunc(MappingType mappingType)
        {
            switch (mappingType)
            {
                case MappingType.Form: return ProcessForm;
                case MappingType.Label: return ProcessLabel;
                default: throw new ArgumentOutOfRangeException(nameof(mappingType), mappingType, null);
            }
        }

        private object ProcessForm(IProgress progress)
        {
            var count = 0;
            // Each record gets two progress ticks. For example, 5 records give 10, so progress is
            // 0.1 after the first extraction and 0.2 after its run. With no records the loop is
            // skipped and true is returned.
            var sum = _records.Count * 2.0;
            for (var i = 0; i < _records.Count; i++)
            {
                if (progress.IsCanceled) return false;
                var record = _records[i];
                System.Diagnostics.Debug.Assert(record is IRootRecord);
                ExtractorResult result;
                CalculationContextInfo contextInfo;
                using(_db.BeginAccessLock())
                {
                    contextInfo = Extractor.GetContextInfo(i, _records.Count);
                    result = Extractor.ExtractFormRecord(record, contextInfo, _extractorArgs);
                }
                progress.SetValue(++count / sum);
                if (progress.IsCanceled) return false;
                // Record and Result must be set on the shared runner before Run, because Run
                // receives only the context info.
                _runner.Record = record;
                _runner.Result = result;
                // A non-null string stops the remaining records and is kept for the caller.
                Error = _runner.Run(contextInfo);
                if (Error != null) return false;
                progress.SetValue(++count / sum);
            }
            return true;
        }

        private object ProcessLabel(IProgress progress)
        {
            // If LabelArgs is null, a default-constructed instance is used.
            var args = LabelArgs ?? new CellDataExtractor.LabelArgs();
            var count = 0;
            var max = Extractor.GetLabelSheetCount(_records.Count, args);
            var sum = Convert.ToDouble(max) * 2.0;
            for (var i = 0; i < max; i++)
            {
                if (progress.IsCanceled) return false;
                ExtractorResult result;
                IRootRecord record;
                using(_db.BeginAccessLock())
                {
                    result = Extractor.ExtractLabelRecords(_records, i, args, _extractorArgs);
                    // The runner gets the first record of sheet i, and its Result holds every
                    // record placed on that sheet.
                    record = Extractor.GetLabelFirstRecord(_records, i, args);
                }
                progress.SetValue(++count / sum);
                if (progress.IsCanceled) return false;
                _runner.Record = record;
                _runner.Result = result;
                // This is computed outside the lock, unlike the form path, and uses the sheet
                // index and sheet count rather than record numbers.
                var contextInfo = Extractor.GetContextInfo(i, max);
                Error = _runner.Run(contextInfo);
                if (Error != null) return false;
                progress.SetValue(++count / sum);
            }
            return true;
        }
    }
}
