/*
 * Holds a table and one of its bands as a movable position. MoveToTable replaces both together: it
 * looks the new table up through the current table's database and takes that table's root band, or
 * the editing schema's root band when that schema belongs to the new table.
 */
using System;

namespace DataStructure.Calculation
{
	public class BandPosition : ICloneable
	{
		public ITable Table { get; set;  }
		public IBand Band { get; set; }

		/// <summary>Table が存在しており、Bandが null でない</summary>
		public bool IsValid => this.Table?.IsDeleted == false && this.Band != null;

		public IDatabase Db => this.Table?.Db;

		public BandPosition(ITable table, IBand band)
		{
			this.Table = table;
			this.Band = band;
		}

		/// <summary>
		/// Shallow copy: the clone shares the same Table and Band objects.
		/// </summary>
		public object Clone() => MemberwiseClone();

		public IBand GetRootBand() => this.Band?.Schema.RootBand;
		public IBand GetParentBand() => this.Band?.Schema.GetBand(this.Band.ParentId);

		public bool IsRootBand() => this.Band?.IsRootBand() == true;

		public void MoveToTable(TableId? tableId, ISchema editingSchema)
		{
			if(tableId.HasValue)
			{
				// The lookup goes through the current Table's Db, so a position that has no table
				// ends up with both Table and Band null.
				this.Table = this.Db?.GetTable(tableId.Value);
				this.Band = this.Table?.IsDeleted == false ? GetRootBand(this.Table, editingSchema) : null;
			}
			else
			{
				this.Table = null;
				this.Band = null;
			}
		}

		static IBand GetRootBand(ITable table, ISchema editingSchema)
		{
			// Reference comparison; with a null editingSchema the table's own root band is used.
			return !ReferenceEquals(table, editingSchema?.Table)
				? table.GetRootBand()
				: editingSchema.RootBand;
		}
	}
}
