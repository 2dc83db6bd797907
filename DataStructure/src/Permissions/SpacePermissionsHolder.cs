/*
 * Answers space-level permission questions from an optional settings object: renaming the space,
 * managing databases and the trash box, terminals, users, and per-database operations. A static
 * AllowAllPermissions switch, shared by every instance, makes Content return null so that every
 * check allows. Otherwise only an explicit false denies. For per-database operations, a value in
 * that database's entry overrides the space-wide value, and an unset value falls back to it.
 */
using System;
using UtilitiesLib.Basic;
using WebApiCommon.ShareSpace.Permissions;

namespace DataStructure.Permissions
{
	public class SpacePermissionsHolder
	{
		/// <summary>
		/// Static, so setting it changes every holder at once, including ones already created.
		/// </summary>
		public static bool AllowAllPermissions { get; set; }

		private readonly SpaceDetailPermissionsContent? _content;
		private SpaceDetailPermissionsContent? Content => AllowAllPermissions ? null : _content;

		public bool SpaceRename => Content?.SpaceRename != false;
		public bool DbAdd => Content?.DbAdd != false;
		public bool DbShowTrashBox => Content?.DbShowTrashBox != false;
		public bool DbReturnFromTrashBox => Content?.DbReturnFromTrashBox != false;
		
		public bool GetDbPermission(DbPermissionType type, DbId dbId)
		{
			var spaceDef = Content;
			// Dbs is keyed by database id; a database without an entry uses the space-wide flags.
			var dbDef = spaceDef?.Dbs?.Get(dbId.Value);
			switch (type)
			{
				case DbPermissionType.Open:
					if (dbDef?.DbOpen != null) return dbDef.DbOpen.Value;
					return spaceDef?.DbOpen ?? true;

				case DbPermissionType.Delete:
					if (dbDef?.DbDelete != null) return dbDef.DbDelete.Value;
					return spaceDef?.DbDelete ?? true;

				case DbPermissionType.Rename:
					if (dbDef?.DbRename != null) return dbDef.DbRename.Value;
					return spaceDef?.DbRename ?? true;

				case DbPermissionType.History:
					if (dbDef?.DbHistory != null) return dbDef.DbHistory.Value;
					return spaceDef?.DbHistory ?? true;

				case DbPermissionType.Download:
					if (dbDef?.DbDownload != null) return dbDef.DbDownload.Value;
					return spaceDef?.DbDownload ?? true;

				case DbPermissionType.Restore:
					if (dbDef?.DbRestore != null) return dbDef.DbRestore.Value;
					return spaceDef?.DbRestore ?? true;

				default:
					throw new ArgumentOutOfRangeException(nameof(type), type, null);
			}
		}
		
		public bool TerminalJoin => Content?.TerminalJoin != false;
		public bool TerminalRelease => Content?.TerminalRelease != false;
		public bool UserManagement => Content?.UserManagement != false;
		public bool UserPermissions => Content?.UserPermissions != false;
		public bool UserHistory => Content?.UserHistory != false;
		
		public SpacePermissionsHolder(SpaceDetailPermissionsContent? content)
		{
			_content = content;
		}

		public bool EqualsContent(SpaceDetailPermissionsContent? content)
		{
			// Compares _content rather than Content, so the AllowAllPermissions switch does not
			// change the result.
			return JsonUtility.SerializingCompare(_content, content);
		}
	}
}
