/*
 * Looks up a share-space property by space id, yielding null for a null array or an empty id.
 */
using System.Linq;

namespace WebApiCommon.ShareSpace
{
    public static class ShareSpacePropertyExtentions
    {
        public static ShareSpaceProperty FindShareSpaceProperty(this ShareSpaceProperty[] shareSpaces, SpaceId spaceId)
        {
            if (shareSpaces == null || spaceId.IsEmpty)
            {
                return null;
            }
            var id = spaceId.Value;

            // On duplicate Space values the earliest entry wins; no match also returns null.
            return shareSpaces.FirstOrDefault(s => s.Space == id);
        }
    }
}
