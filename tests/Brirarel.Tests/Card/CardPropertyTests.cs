using Brirarel.Tests.DataStructure;
using Main.Card.Item;
using UtilitiesLib.Basic;
using Xunit;

namespace Brirarel.Tests.Card
{
    /// <summary>
    /// The card's layout properties: kept as contents in the database's data store, and a setting
    /// left unset on one level taken from the level above it.
    /// </summary>
    public class CardPropertyTests
    {
        /// <summary>
        /// Store key shared by the write and the read-back; name and file type must both match to
        /// get the content again.
        /// </summary>
        private const string StoreName = "card-layout-test";
        private const int StoreFileType = 99;

        [Fact]
        public void CardLayoutContentIsKeptInTheDataStore()
        {
            var property = new CardCommonProperty(null)
            {
                LabelHorizontalAlignment = ItemHorizontalAlignment.Right,
                GroupEdgeMargin = CardElementMargin.Get(3),
                PlacementType = ItemPlacementType.Fix,
                LogicalColumnCountRequest = 2,
                LabelColumnWidthData = new LabelColumnWidthData(40, double.NaN),
                EditorColumnWidthData = new EditorColumnWidthData(150, false, 300),
            };
            // Only column 1 gets its own width; column 0 stays unset, so the round trip must still
            // give two columns with the first one null.
            property.GridColumnDefinitions[1].EditorColumnWidthData = new EditorColumnWidthData(80, true, double.NaN);
            var content = property.GetContent();

            using var t = new TestDb();
            t.Db.GetDataStore().SetContent(StoreName, StoreFileType, content);
            // Reopen before reading, so the check covers a round trip through the database.
            t.Reopen();
            var loaded = new CardCommonProperty(t.Db.GetDataStore().GetContent<CardCommonPropertyContent>(StoreName, StoreFileType));

            // Equal serialized content means nothing was lost or added on the way, the NaN maximum
            // width included.
            Assert.True(JsonUtility.SerializingCompare(content, loaded.GetContent()));
            Assert.Equal(3, loaded.GroupEdgeMargin.Bottom);
            Assert.True(double.IsNaN(loaded.LabelColumnWidthData.MaxWidth));
            // The first column was only read past, so it stays fully inherited.
            Assert.Equal(2, loaded.GridColumnDefinitions.Count);
            Assert.Null(loaded.GridColumnDefinitions[0].EditorColumnWidthData);
            Assert.Equal(80, loaded.GridColumnDefinitions[1].EditorColumnWidthData.GetWidth());
        }

        [Fact]
        public void DatabaseDefaultAnswersEverySettingButKeepsOnlyWhatWasSet()
        {
            var dbDefault = new DbDefaultProperty(new DbDefaultPropertyContent { ItemGapMargin = CardElementMargin.Get(4) });

            Assert.Equal(ItemHorizontalAlignment.Left, dbDefault.LabelHorizontalAlignment);
            Assert.Equal(4, dbDefault.ItemGapMargin.Left);
            Assert.Equal(1, dbDefault.GroupGapMargin.Top);
            Assert.Same(LabelColumnWidthData.Default, dbDefault.LabelColumnWidthData);

            // Only ItemGapMargin was set, so only it is saved; the built-in answers above stay
            // null in the content.
            var saved = dbDefault.GetContent();
            Assert.NotNull(saved.ItemGapMargin);
            Assert.Null(saved.GroupGapMargin);
            Assert.Null(saved.LabelColumnWidthData);
            Assert.Null(saved.LabelHorizontalAlignment);
        }

        /// <summary>
        /// A negative request becomes LogicalColumnCountAuto; zero is raised to 1, which is not
        /// automatic.
        /// </summary>
        [Theory]
        [InlineData(-5, CardCommonProperty.LogicalColumnCountAuto, true)]
        [InlineData(0, 1, false)]
        public void ColumnCountRequestIsAdjusted(int request, int stored, bool isAuto)
        {
            var property = new CardCommonProperty(null) { LogicalColumnCountRequest = request };

            Assert.Equal(stored, property.LogicalColumnCountRequest);
            Assert.Equal(isAuto, property.IsColumnCountAuto());
            // Fixed placement never counts as an automatic column count.
            property.PlacementType = ItemPlacementType.Fix;
            Assert.False(property.IsColumnCountAuto());
        }

        [Fact]
        public void LabelColumnIsKeptWithinItsWidthRange()
        {
            var data = new LabelColumnWidthData(50, 100);

            // Clamped to 50..100: 20 gives 50, 80 stays, 130 gives 100; with NaN bounds 130 passes
            // unchanged.
            Assert.Equal(50, data.GetColumnWidth(20));
            Assert.Equal(80, data.GetColumnWidth(80));
            Assert.Equal(100, data.GetColumnWidth(130));
            Assert.Equal(130, new LabelColumnWidthData(double.NaN, double.NaN).GetColumnWidth(130));
        }

        [Fact]
        public void GroupPositionsMatchByTheirSegments()
        {
            var position = new GroupPosition(ArrayOrientation.Horizontal, 1);
            position.AddSegment(ArrayOrientation.Vertical, 0);
            var copy = position.Copy();
            var other = new GroupPosition(ArrayOrientation.Horizontal, 1);
            other.AddSegment(ArrayOrientation.Vertical, 2);

            // Both start with (Horizontal, 1) and differ in the second segment, 0 against 2: they
            // match up to index 0 but not up to 1.
            Assert.True(position.IsMatch(copy, 1));
            Assert.True(position.IsMatch(other, 0));
            Assert.False(position.IsMatch(other, 1));
        }

        [Fact]
        public void UnsetSettingIsTakenFromTheLevelAbove()
        {
            var dbDefault = new DbDefaultProperty(new DbDefaultPropertyContent { LabelColumnWidthData = new LabelColumnWidthDataContent { MinWidth = 10, MaxWidth = 60 } });
            var root = new CardRootRecordProperty { DbDefault = dbDefault, CardCommon = new CardCommonProperty(null) };

            // Nothing on the card: the database default, then the built-in one.
            Assert.Equal(60, CardRootRecordProperty.GetLabelColumnWidthData(root).MaxWidth);
            Assert.Same(EditorColumnWidthData.Default, CardRootRecordProperty.GetEditorColumnWidthData(root));

            // A card-level value overrides the database default's 60.
            root.CardCommon.LabelColumnWidthData = new LabelColumnWidthData(0, 120);
            Assert.Equal(120, CardRootRecordProperty.GetLabelColumnWidthData(root).MaxWidth);
        }
    }
}
