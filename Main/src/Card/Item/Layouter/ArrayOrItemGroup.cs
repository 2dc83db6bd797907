/*
 * Holds one slot of a GroupArray, which is either a nested array or a single item group, and
 * caches the gap margin computed for whichever of the two is set.
 */
using JetBrains.Annotations;
using UtilitiesLib;

namespace Main.Card.Item.Layouter {
  internal class ArrayOrItemGroup {
    [CanBeNull]
    public GroupArray Array { get; set; }

    [CanBeNull]
    public ItemGroupInfo ItemGroupInfo { get; set; }

    [CanBeNull]
    public CardItemGroup ItemGroup {
      get { return ItemGroupInfo?.ItemGroup; }
    }

    CardElementMargin _margin;

    public CardElementMargin GetMargin() {
      return _margin;
    }

    /// <summary>
    /// When both are set, Array wins. With neither set, _margin keeps its earlier value, which is
    /// null before the first call. For an array, the cached margin is the same object the array
    /// itself returns, so a parent's later edits reach it too.
    /// </summary>
    public void CalculateMargin() {
      if (Array != null) {
        Array.CalculateMargin();
        _margin = Array.GetMargin();
        return;
      }

      if (ItemGroupInfo != null) {
        CardElementMargin margin = ItemGroupInfo.ItemGroup.GetGroupGapMargin();
        _margin = margin.Copy();
        return;
      }
    }

    [System.Diagnostics.Conditional("DEBUG")]
    public void Verify() {
    }
  }
}
