/*
 * Keeps a grid layout's zoom. The layout's own value wins, and the keeper's common zoom is used
 * when it is unset. SetZoom changes only this layout, while SetZoomAll also sets the common value.
 */
namespace Main.LayoutKeeping;

internal class ZoomValueKeeper : UiSupporting.DataGrid.IZoomValueKeeper {
    private readonly UiSupporting.DataGrid.TableDataGridLayoutContent _layoutContent;
    private readonly LayoutKeeper _layoutKeeper;
    private readonly IZoomProperty _property;

    public string? ZoomTitle => _property?.GetZoomTitle();
    public bool   SupportsSetAll => true;

    public ZoomValueKeeper(UiSupporting.DataGrid.TableDataGridLayoutContent layoutContent, LayoutKeeper layoutKeeper, IZoomProperty property ){
        _layoutContent = layoutContent;
        _layoutKeeper = layoutKeeper;
        _property = property;
    }

    public int?  GetZoom() => _layoutContent.Zoom ?? _layoutKeeper.GetZoomCommon();

    public void SetZoom( int zoom ){
        _layoutContent.Zoom = zoom;
    }

    public void SetZoomAll( int zoom ){
        SetZoom( zoom );
        _layoutKeeper.SetZoomCommon( zoom );
    }

}
