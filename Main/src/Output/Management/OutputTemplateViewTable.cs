/*
 * Keeps an observable list of view records for output templates that is rebuilt from template data
 * on each Update. Existing records are matched by Id and reused, and a Reset notification tells
 * bound views to reload the whole list.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using JetBrains.Annotations;
using UtilitiesLib.Collections;

namespace Main.Output.Management
{
    internal class OutputTemplateViewTable : AbstractList<OutputTemplateViewRecord>, INotifyCollectionChanged
    {
        private readonly List<OutputTemplateViewRecord> _list = new List<OutputTemplateViewRecord>();

        /// <summary>
        /// The empty delegate means the event can be raised without a null check.
        /// </summary>
        public event NotifyCollectionChangedEventHandler CollectionChanged = delegate { };

        internal void NotifyCollectionChanged()
        {
            CollectionChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        public void Update([NotNull] IList<OutputTemplateData> dataList)
        {
            // Ids must be unique, or ToDictionary throws ArgumentException.
            Dictionary<TemplateDataId, OutputTemplateViewRecord> dict = _list.ToDictionary(record => record.Id);
            _list.Clear();
            foreach (OutputTemplateData data in dataList)
            {
                OutputTemplateViewRecord record;
                if (!dict.TryGetValue(data.Id, out record))
                {
                    record = new OutputTemplateViewRecord(data);
                }
                else
                {
                    record.TemplateData = data;
                }
                // Records whose Id is missing from dataList are dropped, and the new order follows
                // dataList.
                record.Reset();
                _list.Add(record);
            }

            NotifyCollectionChanged();
        }

        protected override int ListGetCount() => _list.Count;

        protected override OutputTemplateViewRecord ListGetItem(int index) => _list[index];

        protected override IEnumerator<OutputTemplateViewRecord> ListGetEnumerator() => _list.GetEnumerator();
    }
}
