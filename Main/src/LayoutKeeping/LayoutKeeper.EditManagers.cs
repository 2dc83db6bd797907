using UiSupporting;
using UiSupporting.Managers;

namespace Main.LayoutKeeping
{
    /// <summary>
    /// Kept sizes of the multi-value and long text editors, handed to their managers at start.
    /// </summary>
    public partial class LayoutKeeper
    {
        public MultiValueEditManager.LayoutContent MultiValueEdit => _content.MultiValueEdit ??= new MultiValueEditManager.LayoutContent();

        public LongTextEditManager.LayoutContent LongTextEdit => _content.LongTextEdit ??= new LongTextEditManager.LayoutContent();
    }

    public partial class LayoutKeeperContent
    {
        public MultiValueEditManager.LayoutContent MultiValueEdit { get; set; }
        public LongTextEditManager.LayoutContent LongTextEdit { get; set; }
    }
}
