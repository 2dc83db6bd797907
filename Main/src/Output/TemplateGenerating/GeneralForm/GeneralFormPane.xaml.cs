/*
 * Builds a checkable tree of a table's fields, child bands and linked reference tables, and lets
 * the user adjust repetition and multi-value settings for each node. On Done it validates the tree
 * and hands it to GeneralFormGenerator, which produces a workbook and mapping data.
 * GeneralFormSetting.GetSetting builds the tree when the pane loads, under the database access
 * lock. Activating a node copies its settings into the side controls through UpdateDescription,
 * and edits in those controls flow back to the active node through UpdateNodeItem. The tree's
 * check boxes use AbstractItem.CheckBoxIsChecked, which derives a parent's state from its
 * children.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Markup;
using DataStructure;
using JetBrains.Annotations;
using Main.Output.Mapping;
using UiSupporting;
using UiSupporting.UiUtilities;

namespace Main.Output.TemplateGenerating.GeneralForm
{
	public partial class GeneralFormPane : IGeneratingContentPane
	{
		public string Title => "汎用帳票";

		public Aspose.Cells.Workbook ResultWorkbook { get; private set; }
		public MappingData ResultMappingData { get; private set; }

		private UiGlobal _uiGlobal;
		private DataStructure.ITable _table;
		private DataStructure.IDatabase Db => _uiGlobal.Db;

		private GeneralFormSetting _setting = null;

		/// <summary>
		/// UpdateDescription fills the controls inside Guard, and UpdateNodeItem writes through Run
		/// on this same block, so the change events raised while the controls are filled are kept
		/// apart from real edits.
		/// </summary>
		private readonly NonReentrantBlock _updateNodeBlock = new NonReentrantBlock();

		/// <summary>
		/// Null until a node is activated; the control handlers read and write through this item.
		/// </summary>
		private GeneralFormSetting.IItem _activeItem;

		public GeneralFormPane()
		{
			this.InitializeComponent();
			// Registers one global node layout, keyed ItemLayout, that points IItem nodes at the
			// DataTreeItemTemplate resource.
			SetLayout( this.DataTree.GlobalNodeLayouts );

			ControlUtility.SetupSelectComboEditor( RepetitionMethodComboEditor );
			RepetitionMethodComboEditor.ItemsSource = ItemCreator.CreateItemsFromEnum( typeof(RepetitionMethod) );

			RepetitionMaxNumericInput.ValueType = typeof(int);
			MultiValueCountNumericInput.ValueType = typeof(int);

			this.Loaded += WindowLoaded;
			this.DataTree.ActiveNodeChanged += DataTreeActiveNodeChanged;
			this.RepetitionMethodComboEditor.SelectionChanged += (s, e) => this.UpdateNodeItem();
			this.RepetitionMaxNumericInput.ValueChanged += (s, e) => this.UpdateNodeItem();
			this.MultiValueCountNumericInput.ValueChanged += (s, e) => this.UpdateNodeItem();
		}


		public void Initialize(UiGlobal uiGlobal, DataStructure.ITable table)
		{
			_uiGlobal = uiGlobal;
			_table = table;
		}

		public void WindowCreated(TemplateGeneratingWindow window)
		{

		}

		private void WindowLoaded(object sender, RoutedEventArgs e)
		{
			using (Db.BeginAccessLock())
			{
				_setting = GeneralFormSetting.GetSetting(_table);
			}

			this.DataTree.ItemsSource = _setting.Items;
			// On first load _activeItem is still null, so both setting groups start disabled and
			// dimmed until a node is selected.
			UpdateDescription( _activeItem );
		}

		private void SetLayout( Infragistics.Controls.Menus.GlobalNodeLayoutCollection layouts )
		{
			layouts.Add( new Infragistics.Controls.Menus.NodeLayout
			{
				Key = "ItemLayout",
				TargetTypeName = "IItem",
				ItemTemplate = (DataTemplate) Resources["DataTreeItemTemplate"],
			} );
		}

		private void DataTreeActiveNodeChanged(object sender, Infragistics.Controls.Menus.ActiveNodeChangedEventArgs e)
		{
			_activeItem = e.NewActiveTreeNode?.Data as GeneralFormSetting.IItem;
			UpdateDescription( _activeItem );
		}


		private void UpdateNodeItem()
		{
			_updateNodeBlock.Run( () =>
			{
				if (_activeItem is GeneralFormSetting.AbstractRepeatItem repeatItem)
				{
					// A cleared combo falls back to InsertRows. RepetitionMax uses an as-cast, so
					// an empty input stores null, which Validate rejects for LayoutFixed.
					repeatItem.RepetitionMethod = (RepetitionMethod?) this.RepetitionMethodComboEditor.SelectedValue ?? RepetitionMethod.InsertRows;
					repeatItem.RepetitionMax = this.RepetitionMaxNumericInput.Value as int?;
				}

				if (_activeItem is GeneralFormSetting.FieldItem fieldItem && fieldItem.Field.IsMultiValue)
				{
					 // Only multi-value fields take a count; a cleared input stores 1.
					 fieldItem.ValueCount = (int?) this.MultiValueCountNumericInput.Value ?? 1;
				}
			});

		}

		private void UpdateDescription(GeneralFormSetting.IItem item)
		{
			using ( _updateNodeBlock.Guard() )
			{
				var repeatItem = item as GeneralFormSetting.AbstractRepeatItem;
				// Groups that do not apply to the item are disabled and drawn at half opacity; for
				// a null item, both groups are off and their inputs are set to null.
				this.RepeatGroupBox.IsEnabled = repeatItem != null;
				this.RepeatGroupBox.Opacity = repeatItem != null ? 1 : 0.5;
				this.RepetitionMethodComboEditor.SelectedValue = repeatItem?.RepetitionMethod;
				this.RepetitionMaxNumericInput.Value = repeatItem?.RepetitionMax;
				
				var multiValueItem = GetMultiValueItem( item );
				this.MultiValueGroupBox.IsEnabled = multiValueItem != null;
				this.MultiValueGroupBox.Opacity   = multiValueItem != null ? 1 : 0.5;
				this.MultiValueCountNumericInput.Value = multiValueItem?.ValueCount;
			}
		}
		
		private static GeneralFormSetting.FieldItem GetMultiValueItem(GeneralFormSetting.IItem item)
		{
			// Repeat items and single-value fields give null, so the multi-value group stays
			// disabled for them.
			return item is GeneralFormSetting.FieldItem fieldItem && fieldItem.Field.IsMultiValue ? fieldItem : null;
		}
		

//--- ダイアログ決定 ------------

		public bool Done()
		{
			try
			{
				// On a validation error the message is shown and Done returns false without
				// generating, leaving the result properties as they were.
				Validate();
			}
			catch (InvalidOperationException e)
			{
				_uiGlobal.ShowMessage(e.Message);
				return false;
			}
			
			var generator = new GeneralFormGenerator();
			generator.Generate( _setting );
			this.ResultWorkbook = generator.ResultWorkbook;
			this.ResultMappingData = generator.ResultMappingData;
			return true;
		}

		private void Validate()
		{
			ValidateRepetitionMax( _setting.Items );
		}

		private void ValidateRepetitionMax(IList<GeneralFormSetting.IItem> items)
		{
			if ( items == null ) return;
			foreach (var item in items)
			{
				// A disabled item is skipped together with its whole subtree, so unchecked parts
				// of the tree never block generation.
				if ( ! item.IsEnabled ) continue;
				if (item is GeneralFormSetting.AbstractRepeatItem repeatItem && repeatItem.RepetitionMethod == RepetitionMethod.LayoutFixed)
				{
					if (repeatItem.RepetitionMax is null)
					{
						// Before throwing, the first tree node showing this item is activated and
						// selected, so the user can see which repeat item lacks a maximum.
						var nodes = this.DataTree.GetNodesFromItems( new object[]{item}, true );
						var node = nodes.FirstOrDefault();
						if (node != null)
						{
							node.IsActive = true;
							node.IsSelected = true;
						}
						throw new InvalidOperationException("レイアウト固定の場合は繰り返し数を指定してください。");
					}
				}
				ValidateRepetitionMax( item.Items );
			}
		}
	}


	public class GeneralFormSetting
	{
		private static readonly Style RepeatIconStyle = Themes.IconDictionary.GetStyle("RepeatItemIconStyle");
		private static readonly Style MultiValueIconStyle = Themes.IconDictionary.GetStyle("MultiItemIconStyle");
		private static readonly Style ItemIconStyle = Themes.IconDictionary.GetStyle("SingleItemIconStyle");

		[CanBeNull] public DataStructure.ITable Table { get; set; }

		public IList<IItem> Items { get; set; }


		/// <summary>
		/// Top-level items are the root band's fields, then its child bands, then one
		/// reference-table item for each referenced field; top-level items keep a null Parent.
		/// </summary>
		public static GeneralFormSetting GetSetting(DataStructure.ITable table)
		{
			var itemList = new List<IItem>();
			var rootBand = table.GetRootBand();
			GetItems( itemList, rootBand );
			GetRefTableItems( itemList, table );

			var setting = new GeneralFormSetting
			{
				Table = table,
				Items = itemList.ToArray(),
			};
			
			return setting;
		}


		private static void GetRefTableItems(List<IItem> itemList, DataStructure.ITable table)
		{
			var db = table.Db;
			var dic = table.GetLinkRefDictionary();
			foreach (var kv in dic)
			{
				var tableId = kv.Key;
				var fieldDic = kv.Value;
				// A separate RefTableItem with its own subtree is built for each referenced field,
				// so a table linked through two fields appears twice, each copy with independent
				// settings.
				var refTable = db.GetTable( tableId );
				{
					foreach (var fieldId in fieldDic.Keys)
					{
						var refField = refTable.GetField( fieldId );
						var name = table.GetLinkRefName( refTable, refField );
						
						itemList.Add( GetRefTableItem( refTable, refField, name ) );
					}
				}
			}
		}
		
		private static RefTableItem GetRefTableItem( DataStructure.ITable refTable, DataStructure.IField refField, [NotNull] string name )
		{
			var refItemList = new List<IItem>();
			var refRootBand = refTable.GetRootBand();
			GetItems( refItemList, refRootBand );

			var item = new RefTableItem
			{
				Name = name,
				RefTable = refTable,
				RefField = refField,
				
				Items = refItemList.ToArray(),
			};
				
			foreach (var refItem in refItemList)
			{
				refItem.Parent = item;
			}
				
			return item;
		}

		private static void GetItems(List<IItem> list, DataStructure.IBand band)
		{
			list.AddRange( band.GetFields().Select( GetFieldItem ) );
			list.AddRange( band.GetChildren().Select( GetBandItem ) );
		}
		
		private static BandItem GetBandItem(DataStructure.IBand band)
		{
			var childItemList = new List<IItem>();
			GetItems( childItemList, band );
			
			var item = new BandItem()
			{
				Band = band,
				Items = childItemList.ToArray(),
			};
			
			foreach (var child in childItemList)
			{
				child.Parent = item;
			}
			
			return item;
		}

		private static FieldItem GetFieldItem(DataStructure.IField field)
		{
			var item = new FieldItem()
			{
				Field = field,
				ValueCount = field.IsMultiValue ? 3 : 1,
				IsEnabled = true,
			};
			return item;
		}
		
		public interface IItem 
		{
			IItem Parent { get; set; }
			string Name { get; }
			bool IsEnabled { get; }
			Style IconStyle { get; }
			bool? CheckBoxIsChecked { get; set; }
			IList<IItem> Items { get; }
		}
		
		public class FieldItem : AbstractItem, IItem
		{
			public string Name => Field.Name;
			public DataStructure.IField Field { get; set; }
			public int ValueCount { get; set; }
			public override bool IsEnabled { get; set; }
			
			public Style IconStyle => Field.IsMultiValue ? MultiValueIconStyle : ItemIconStyle;
		}
		public class BandItem : AbstractRepeatItem, IItem
		{
			public string Name => Band.Name;
			internal DataStructure.IBand Band { get; set; }
		}
		public class RefTableItem : AbstractRepeatItem,IItem
		{
			public string Name { get; set; }
			internal DataStructure.ITable RefTable { get; set; }
			internal DataStructure.IField RefField { get; set; }
		}

		/// <summary>
		/// A node whose Items is null is a leaf, and its check box mirrors IsEnabled; the check box
		/// of any other node is derived from its children.
		/// </summary>
		public abstract class AbstractItem : UiSupporting.Mvvm.AbstractViewModel
		{
			public abstract bool IsEnabled { get; set; }
			
			public IItem Parent { get; set; }
			public IList<IItem> Items { get; set; }

			public bool? CheckBoxIsChecked
			{
				get
				{
					if ( this.Items == null ) return this.IsEnabled;
					// This is a three-state rollup: children [false, false] give false, [true,
					// true] give true, and [true, false] give null. A non-null but empty Items
					// list passes the first All check and reads as false.
					if ( this.Items.All( i => i.CheckBoxIsChecked == false ) ) return false;
					if ( this.Items.All( i => i.CheckBoxIsChecked == true ) ) return true;
					return null;
				}
				set
				{
					if ( this.Items == null )
					{
						// On a leaf, a null (indeterminate) value is stored as false.
						this.IsEnabled = value.GetValueOrDefault();
					}
					else
					{
						foreach (var item in this.Items)
						{
							// Setting a parent pushes the same value down through every
							// descendant, and each descendant raises its own notifications.
							item.CheckBoxIsChecked = value;
						}
					}
					OnPropertyChanged("CheckBoxIsChecked");
					
					// Ancestors compute their state on read, so each one is told to re-read it;
					// without this walk, a parent's check box would not update after a child is
					// toggled.
					IItem parent = this.Parent;
					while ( parent != null )
					{
						if ( parent is AbstractItem absItem )
							absItem.OnPropertyChanged("CheckBoxIsChecked");
						parent = parent.Parent;
					}
				}
			}

		}
		
		public abstract class AbstractRepeatItem : AbstractItem
		{
			public int? RepetitionMax { get; set; }
			/// <summary>
			/// New repeat items default to InsertRows, the same value that UpdateNodeItem uses when
			/// the combo is cleared.
			/// </summary>
			public RepetitionMethod RepetitionMethod { get; set; } = RepetitionMethod.InsertRows;

			/// <summary>
			/// A repeat item is enabled when any child is enabled, and it is false when it has no
			/// children; the setter ignores values because the state is derived.
			/// </summary>
			public override bool IsEnabled { get => this.Items?.Any( i => i.IsEnabled ) ?? false; set { } }

			public Style IconStyle => RepeatIconStyle;
		}
	}
}
