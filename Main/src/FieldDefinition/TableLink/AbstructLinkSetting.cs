/*
 * Holds an editable copy of one field's link settings: target table, target field, source field
 * and auto-input flag. It also supplies the candidate lists a settings window offers. The
 * constructor splits the stored link table into a self-link flag and an other-table id, and
 * GetLinkTableId joins them back together. Lookups of the link table and link field take the
 * database access lock. They return null for empty ids, and the table lookup also returns null for
 * deleted tables.
 */
using System;
using System.Linq;
using DataStructure;
using Infragistics.Windows.Editors;

namespace Main.FieldDefinition.TableLink
{
	public abstract partial class AbstructLinkSetting
	{
		protected readonly DefViewField ViewField;
		protected readonly IDatabase Db;
		protected DefViewBand ViewBand => ViewField.ViewBand;
		protected DefViewSchema ViewSchema => ViewBand.ViewSchema;

		/// <summary>
		/// A self link needs the table being defined to have an id already; if its Id is empty, the
		/// self-link option is not allowed.
		/// </summary>
		public bool CanSetSelfLink => !ViewSchema.Table.Id.IsEmpty;
		public bool IsSelfLink { get; set; }
		public TableId LinkOtherTableId { get; set; }
		public FieldId LinkFieldId { get; set; }
		public FieldId SourceFieldId { get; set; }
		public bool IsAutoInput { get; set; }

		protected AbstructLinkSetting(LinkFieldInfo linkInfo, DefViewField viewField)
		{
			ViewField = viewField;
			Db = ViewSchema.Schema.GetDatabase();

			// A stored link to the current table becomes IsSelfLink with an empty other-table id,
			// so switching to a normal link starts with no table chosen.
			bool self = CanSetSelfLink && linkInfo.LinkTableId == ViewSchema.Table.Id;
			IsSelfLink = self;
			LinkOtherTableId = self ? TableId.Empty : linkInfo.LinkTableId;
			LinkFieldId = linkInfo.LinkFieldId;
			SourceFieldId = linkInfo.SourceFieldId;
			IsAutoInput = linkInfo.IsAutoInput;
		}

		public IField GetSourceField()
		{
			if (SourceFieldId.IsEmpty)
				return null;

			var f = ViewBand.GetViewField(SourceFieldId);
			return f?.Field;
		}

		public TableId GetLinkTableId()
		{
			return IsSelfLink ? ViewSchema.Table.Id : LinkOtherTableId;
		}

		public ITable GetLinkTable()
		{
			var id = GetLinkTableId();
			if (id.IsEmpty)
				return null;

			using (Db.BeginAccessLock())
			{
				var t = Db.GetTable(id);
				// A deleted table is reported as null, the same as having no table selected.
				return t.IsDeleted ? null : t;
			}
		}

		public IField GetLinkField()
		{
			if (LinkFieldId.IsEmpty)
				return null;

			using (Db.BeginAccessLock())
			{
				var table = GetLinkTable();
				return table?.GetField(LinkFieldId);
			}
		}

		/// <summary>
		/// A field can serve as a link key only if its type can be indexed and is not itself a link
		/// type.
		/// </summary>
		protected static bool CanBeLinked(DataType dataType)
		{
			if (!dataType.CanMakeIndex())
				return false;

			if (dataType.IsLink())
				return false;

			return true;
		}

		/// <summary>
		/// Source candidates are the other fields of the same band that are single-valued and have
		/// a linkable type; func maps each one to whatever item type the caller needs.
		/// </summary>
		internal T[] SettableSourceFields<T>(Func<DefViewField, T> func)
		{
			return ViewBand.FieldCollection
				.Where(viewField => viewField != ViewField && !viewField.MultiValue && CanBeLinked(viewField.DataType))
				.Select(func)
				.ToArray();
		}

		/// <summary>
		/// The current table is left out; linking to it goes through the self-link option instead.
		/// </summary>
		/// <summary>
		/// Fields of the link table that a link can search by: indexable, not links themselves and
		/// single-valued. <paramref name="accessLock"/> takes the access lock for callers that
		/// don't hold it.
		/// </summary>
		internal T[] SettableLinkFields<T>(Func<IField, T> func, bool accessLock)
		{
			// A using statement on a null resource disposes nothing, so passing false runs the
			// body without taking the lock.
			using (accessLock ? Db.BeginAccessLock() : null)
			{
				var table = GetLinkTable();
				if (table == null)
					return new T[0];

				return table.GetRootFields()
					.Where(field => !field.IsMultiValue && CanBeLinked(field.DataType))
					.Select(func)
					.ToArray();
			}
		}

		internal T[] SettableLinkTables<T>(Func<ITable, T> func)
		{
			var thisTable = ViewSchema.Table;
			var db = thisTable.Db;
			var thisTableId = thisTable.Id;
			return db
				.GetTablesBySort()
				.Where(t => t.Id != thisTableId)
				.Select(func)
				.ToArray();
		}
	}
}
