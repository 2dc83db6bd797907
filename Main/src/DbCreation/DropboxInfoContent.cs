/*
 * Data shape with personal and business entries, each holding only a path string.
 */
namespace Main.DbCreation {
    public class DropboxInfoContent {
        public ItemContent personal {get;set;}
        public ItemContent business {get;set;}
        public class ItemContent {
            public string path {get;set;}
        }
    }
}
