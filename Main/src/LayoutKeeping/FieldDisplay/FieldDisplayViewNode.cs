/*
 * Holds the field display settings of one grid band as a node in a tree of bands, with one record
 * per field and child nodes for child bands. UpdateContent writes the records back into
 * BandContent: fields are laid out in one row in list order, then fixed, hidden and visible field
 * names and unchecked child band names are stored, and children are updated in turn. The two sort
 * methods reorder the record list by current grid position or by the band's database field order,
 * and since UpdateContent places fields by list order, the sort chosen decides the written layout.
 */
using DataStructure;
using Infragistics.Collections;
using System.Collections.Generic;
using System.Linq;
using UiSupporting.DataGrid;

namespace Main.LayoutKeeping.FieldDisplay
{
    public abstract class FieldDisplayViewNode
    {
        public string      Name				{ get; set; }
		public bool		   IsChecked		{ get; set; }
		public bool        IsExpanded       { get; set; } = true;
		public IList<FieldDisplayViewNodeCheck> Children{ get; set; }

		internal ITable                  Table        { get; set; }
		internal IBand                   Band         { get; set; }
		internal DataGridBandContent     BandContent  { get; set; }
		IDatabase                        Db			  => Table.Db;
		/// <summary>
		/// Reads and writes through BandContent, so BandContent must be set before use.
		/// </summary>
		internal bool                    KeepFieldOrder { get => BandContent.KeepFieldOrder; set => BandContent.KeepFieldOrder = value; }
		internal System.Action			 ApplyAction {get;set;}

		readonly ObservableCollectionExtended<FieldDisplayViewRecord> _records = new ObservableCollectionExtended<FieldDisplayViewRecord>();

		public void AddRecord( FieldDisplayViewRecord record )
		{
			_records.Add( record );
		}

		public ObservableCollectionExtended<FieldDisplayViewRecord> GetRecords()
		{
			return _records;
		}

		public void UpdateContent()
		{
			UpdatePosition();

			BandContent.HiddenChildBandNames	= GetHiddenChildBandNames( Children );
			BandContent.FixFieldNames	        = _records.Where( r => r.IsFixed ).Select( LayoutFieldName ).ToArray();
			BandContent.HiddenFieldNames        = _records.Where( r => !r.IsVisible ).Select( LayoutFieldName ).ToArray();
			BandContent.VisibleFieldNames		= _records.Where( r => r.IsVisible ).Select( LayoutFieldName ).ToArray();

			if ( Children == null )
				return;

			foreach ( var child in Children )
				child.UpdateContent();
		}

		static string[] GetHiddenChildBandNames( IList<FieldDisplayViewNodeCheck> viewNodes )
		{
			// No children gives null rather than an empty array.
			if ( viewNodes == null || viewNodes.Count <= 0 )
				return null;

			return viewNodes.Where( n => !n.IsChecked ).Select( n => DataGridFieldManager.GetBandName(n.Band.Id) ).ToArray();
		}

		void UpdatePosition()
		{
			// Column spans 1, 2, 1 give columns 0, 1, 3, all on row 0.
			int column = 0;
			foreach ( var record in _records )
			{
				record.FieldContent.Column	= column;
				column += record.FieldContent.ColumnSpan;
				record.FieldContent.Row		= 0;
			}
		}

		static string LayoutFieldName( FieldDisplayViewRecord record )
		{
			return DataGridFieldManager.GetFieldName(record.FieldId);
		}

		public void SortRecordsByPosition()
		{
			var records = _records.ToList();
			records.Sort( PositionCompare );
			_records.Clear();
			_records.AddRange( records );
		}

		/// <summary>
		/// Orders by row first, then by column; equal positions compare as 0.
		/// </summary>
		static int PositionCompare( FieldDisplayViewRecord a, FieldDisplayViewRecord b )
		{
			if ( a.FieldContent.Row < b.FieldContent.Row )
				return -1;

			if ( a.FieldContent.Row > b.FieldContent.Row )
				return 1;

			if ( a.FieldContent.Column < b.FieldContent.Column )
				return -1;

			if ( a.FieldContent.Column > b.FieldContent.Column )
				return 1;

			return 0;
		}

		public void SortRecordsByDbOrder()
		{
			using ( Db.BeginAccessLock() )
			{
				var bandId = new DataStructure.Util.IdCreator(Db).GetBandId(Table, BandContent.Band);
				var band = Table.Schema.GetBand( bandId );
				if ( band == null )
					return;

				var dic = new Dictionary<FieldId,int>();
				for ( int n = 0; n < band.FieldIds.Length; n++ )
					dic.Add( band.FieldIds[n], n );

				// Fields not found in the band sort last, and the stable OrderBy keeps their
				// relative order.
				var records = _records.OrderBy( record =>
				{
					int n;
					if ( dic.TryGetValue(record.FieldId,out n) )
						return n;

					return int.MaxValue;
				} ).ToArray();
				_records.Clear();
				_records.AddRange( records );
			}
		}
	}
}
