/*
 * Holds a JSON-serializable tree of cloud share spaces and their database ids and names.
 * GetContent builds the tree from server ShareSpaceProperty data, skipping null spaces and merging
 * each space's active and trash databases into one list. Traverse flattens the tree into callbacks
 * of (space id, space name, db id, db name), skipping null nodes and empty db ids. Add finds or
 * appends a space and then a database by numeric id, growing each array by copying it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataStructure;
using WebApiCommon.ShareSpace;

namespace Main.DbShare
{
    // ShareNameManager によりファイル保存される内部データ

    public class ShareNameContent
    {
        /// <summary>
        /// May be null, for example for newly created content, so every reader checks for null
        /// first.
        /// </summary>
        public ShareSpaceNameContent[] Spaces { get; set; }

        public static ShareNameContent GetContent(ShareSpaceProperty[] shareSpaces)
        {
            // Null spaces are filtered out here because ShareSpaceNameContent.GetContent
            // dereferences its argument.
            return new ShareNameContent {
                Spaces = shareSpaces
                    .Where(s => s != null)
                    .Select(ShareSpaceNameContent.GetContent)
                    .ToArray(),
            };
        }

        public void Traverse(Action<SpaceId, string, DbId, string> action)
        {
            var spaces = Spaces;
            if (spaces == null)
                return;
            foreach (var space in spaces)
                space?.Traverse(action);
        }

        public void Add(SpaceId spaceId, string spaceName, DbId dbId, string dbName)
        {
            // Matched by numeric id only. An existing space keeps its stored name, and spaceName
            // is used only when a new space is created.
            var space = Spaces?.FirstOrDefault(s => s.Space == spaceId.Value);
            if (space == null) {
                space = new ShareSpaceNameContent {
                    Space = spaceId.Value,
                    Name = spaceName,
                };
                // The array is replaced, not mutated. For example, two spaces become a new
                // three-element array with the new space last.
                Spaces = AddSpace(space);
            }
            space.Add(dbId, dbName);
        }

        private ShareSpaceNameContent[] AddSpace(ShareSpaceNameContent space)
        {
            if (Spaces != null) {
                var lstSpaces = new List<ShareSpaceNameContent>(Spaces) {space};
                return lstSpaces.ToArray();
            }
            else {
                return new [] { space, };
            }
        }
    }

    public class ShareSpaceNameContent 
    {
        public long Space { get; set; }
        public string Name { get; set; }
        public DbNameContent[] Dbs { get; set; }

        public static ShareSpaceNameContent GetContent(ShareSpaceProperty shareSpace)
        {
            var lstDb = new List<DbNameContent>();
            // Active databases come first and trash databases after them, so a database present in
            // both lists appears twice.
            lstDb.AddRange(DbNameContent.GetContents(shareSpace.Dbs));
            lstDb.AddRange(DbNameContent.GetContents(shareSpace.TrashDbs));
            return new ShareSpaceNameContent {
                Space = shareSpace.Space,
                Name = shareSpace.Name,
                Dbs = lstDb.ToArray(),
            };
        }

        public void Traverse(Action<SpaceId, string, DbId, string> action)
        {
            var dbs = Dbs;
            if (dbs == null)
                return;
            // Converted once per space and shared by every database callback.
            var spaceId = SpaceId.Get(Space);
            foreach (var db in dbs)
                db?.Traverse(spaceId, Name, action);
        }

        public void Add(DbId dbId, string dbName)
        {
            // When the id already exists, only its name is overwritten below, so Add can also
            // rename a database.
            var db = Dbs?.FirstOrDefault(s => s.Db == dbId.Value);
            if (db == null) {
                db = new DbNameContent {
                    Db = dbId.Value,
                };
                Dbs = AddDb(db);
            }
            db.Name = dbName;
        }

        private DbNameContent[] AddDb(DbNameContent db)
        {
            if (Dbs != null) {
                var lstDbs = new List<DbNameContent>(Dbs) {db};
                return lstDbs.ToArray();
            }
            else {
                return new [] { db, };
            }
        }
    }

    public class DbNameContent
    {
        public long Db { get; set; }
        public string Name { get; set; }

        public static DbNameContent GetContent(DbProperty db)
        {
            return new DbNameContent {
                Db = db.Db,
                Name = db.Name,
            };
        }

        public static IEnumerable<DbNameContent> GetContents(DbProperty[] dbs)
        {
            // A null array yields an empty sequence, so the caller's AddRange always succeeds.
            if (dbs != null)
                return dbs.Where(db => db != null).Select(GetContent);
            else
                return new DbNameContent[0];
        }

        public void Traverse(SpaceId spaceId, string spaceName, Action<SpaceId, string, DbId, string> action)
        {
            var dbId = DbId.Get(Db);
            // Entries with an empty id are skipped, so callbacks never receive an empty DbId.
            if (dbId.IsEmpty)
                return;
            action(spaceId, spaceName, dbId, Name);
        }
    }
}
