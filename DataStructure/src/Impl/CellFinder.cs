/*
 * Visits every record that holds a given field, walking down from a root record through nested
 * child tables. The constructor records the band ids between the top band and the field's band,
 * outermost first. Find then descends one band per level and passes each record at the field's
 * level, with the field, to the callback.
 */
using System;

namespace DataStructure.Impl
{
    /// <summary>
    /// 指定したフィールドを含む全ての Cell を見つけるクラスです。
    /// </summary>
    internal class CellFinder
    {
        private readonly BandId[] _bandLayers;
        private readonly IField _field;

        public CellFinder(IField field)
        {
            // 直近のバンドからトップまでの構造を作る
            // 近い方から遠い方、順に BandId が格納されている。
            var band = field.Band;
            var schema = band.Schema;
            var bands = new System.Collections.Generic.Stack<BandId>();
            // The loop climbs parents until GetBand returns null, and that parentless band is not
            // pushed. For a chain Top > A > B with the field in B, the stack gets B then A, and
            // ToArray yields [A, B].
            for (; ; )
            {
                var parentId = band.ParentId;
                var parent = schema.GetBand(parentId);
                if (parent == null)
                {
                    break;
                }
                bands.Push(band.Id);
                band = parent;
            }
            // BandId が遠い方から近い方に格納する順に入った配列
            this._bandLayers = bands.ToArray();
            this._field = field;
        }

        /// <summary>
        /// 指定したフィールドを含む Cell すべてを見つけるように Find します。
        /// </summary>
        public void Find(IRootRecord record, Action<IRecord, IField> action)
        {
            FindInternal(record, action, 0);
        }

        private void FindInternal(IRecord record, Action<IRecord, IField> action, int layer)
        {
            // Once every layer is used, the record belongs to the field's band. If the field is in
            // the top band, the array is empty and the root record itself is passed.
            if (_bandLayers.Length <= layer)
            {
                // 目的のテーブル
                action(record, _field);
                return;
            }

            // 遠い方が先に格納されているので、ここでは 0 から辿る
            var bandId = _bandLayers[layer];
            var table = record.GetChildTable(bandId);
            // A record with no child table for this band contributes nothing, and its branch is
            // skipped.
            if (table == null)
            {
                return;
            }

            var nextLayer = layer + 1;
            foreach (var childRecord in table)
            {
                FindInternal(childRecord, action, nextLayer);
            }
        }
    }
}
