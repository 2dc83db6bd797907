using Main.DbShare.Permissions;
using UtilitiesLib.Basic;
using WebApiCommon.ShareSpace.Permissions;
using Xunit;

namespace Brirarel.Tests.DbJobs
{
    public class PermissionsGroupTests
    {
        [Fact]
        public void CompositeContentLeavesTheAncestorsOwnDbContentAlone()
        {
            static PermissionsGroupViewNode Node(int id, DbDetailPermissionsContent detail) =>
                new PermissionsGroupViewNode(new SpacePermissionsContent { Id = id, Name = "g" + id },
                    detail == null ? null : new DbPermissionsContent { Id = id, Detail = detail });

            // As Setup builds the tree: root and grandparent have db content, parent and leaf none.
            var root = Node(21, new DbDetailPermissionsContent { Functions = new DbFunctionPermissionsContent { Import = true } });
            var grandparent = Node(22, new DbDetailPermissionsContent { Functions = new DbFunctionPermissionsContent { Export = false } });
            var parent = Node(23, null);
            var leaf = Node(24, null);
            root.AddChild(grandparent);
            grandparent.AddChild(parent);
            parent.AddChild(leaf);
            string before = JsonUtility.StringSerialize(grandparent.DbContent);

            var (_, db) = leaf.GetAllContent();

            Assert.Equal(true, db.Detail.Functions.Import);
            Assert.Equal(before, JsonUtility.StringSerialize(grandparent.DbContent));
        }
    }
}
