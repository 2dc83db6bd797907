/*
 * Locates a group as a path of segments, each an orientation plus an index, down through nested
 * arrangements. Changes replace Segments with a new array rather than editing the old one, and
 * Copy clones the object through JSON serialization.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UtilitiesLib.Basic;

namespace Main.Card.Item
{
    public class GroupPosition
    {
        public GroupPositionSegment[] Segments { get; set; }
        /// <summary>
        /// Requires at least one segment.
        /// </summary>
        public GroupPositionSegment LastSegment => Segments.Last();

        public GroupPosition()
        {
        } // シリアライズ(Web通信含む)時に必要です

        public GroupPosition(ArrayOrientation orientation, int index)
        {
            Segments = new[] {new GroupPositionSegment {Orientation = orientation, Index = index}};
        }

        public GroupPositionSegment GetSegment(int index)
        {
            // An index out of range returns null instead of throwing.
            if (index < 0 || index >= Segments.Length) return null;
            return Segments[index];
        }

        public void AddSegment(ArrayOrientation orientation, int index)
        {
            var list = new List<GroupPositionSegment>(Segments)
                {new GroupPositionSegment {Orientation = orientation, Index = index}};
            Segments = list.ToArray();
        }

        /// <summary>終端の座標を取り除きます．もうこれ以上下げられないなら false</summary>
        public bool DecreaseSegment()
        {
            var count = Segments.Length;
            // The last segment is always kept, so the path never becomes empty here.
            if (count <= 1) return false;

            // 所詮は位置情報なので，LINQを使っても GC による性能悪化の心配は無用
            Segments = Segments.Take(count - 1).ToArray();
            return true;
        }

        public bool IsMatch(GroupPosition otherPosition, int endIndex)
        {
            for (int i = 0; i <= endIndex; i++)
            {
                // A segment missing on both sides yields two nulls, which object.Equals treats as
                // equal. Example: both paths have two segments and endIndex is 2, so index 2
                // compares null with null and still matches.
                if (!Equals(GetSegment(i), otherPosition.GetSegment(i))) return false;
            }

            return true;
        }

        /// <summary>
        /// Deep copy by serialization, which relies on the parameterless constructor.
        /// </summary>
        public GroupPosition Copy() => JsonUtility.SerializingClone(this);

        [Conditional("DEBUG")]
        private void Verify()
        {
        }
    }
}
