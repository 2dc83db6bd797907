/*
 * Settings row for one field: its shown name, a visible flag and a fixed flag read by the owning
 * node, plus the grid position the node rewrites.
 */
using DataStructure;
using System.ComponentModel;
using UiSupporting.DataGrid;
using UiSupporting.Mvvm;

namespace Main.LayoutKeeping.FieldDisplay
{
	public class FieldDisplayViewRecord : AbstractViewModel
	{
		bool		   _isVisible;

		internal FieldId               FieldId       { get; set; }
		internal DataGridFieldPositionContent FieldContent  { get; set; }

		[DisplayName( "フィールド名" )]
		public string Name { get; set; }

		[DisplayName( "表示" )]
		public bool IsVisible
		{
			get { return _isVisible; }
			// Only IsVisible raises a change notification; Name and IsFixed are plain properties.
			set { SetValue(ref _isVisible, value, nameof(IsVisible)); }
		}

		[DisplayName( "固定" )]
		public bool IsFixed { get; set; }
	}
}
