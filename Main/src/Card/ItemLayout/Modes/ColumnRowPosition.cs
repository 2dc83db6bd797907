/*
 * Pairs a grid cell's column and row with a point in the grid's own coordinates. The point is
 * converted into the base panel's coordinates through TranslatePoint on every read, so X and Y
 * reflect the layout as it is when they are called.
 */
using System.Windows;
using System.Windows.Controls;

namespace Main.Card.ItemLayout.Modes;

/// <summary>
///     行と列を取得できる座標。
/// </summary>
internal class ColumnRowPosition
{
    private readonly double _gridX;

    private readonly double _gridY;

    private readonly Grid _grid;

    private readonly Panel _basePanel;

    public int Column { get; }

    public int Row { get; }

    public ColumnRowPosition(int column, int row, double gridX, double gridY, Grid grid, Panel basePanel)
    {
        this.Column = column;
        this.Row = row;
        this._gridX = gridX;
        this._gridY = gridY;
        this._grid = grid;
        this._basePanel = basePanel;
    }

    public double GetX() => this.GetPointOnBasePanel().X;

    public double GetY() => this.GetPointOnBasePanel().Y;

    private Point GetPointOnBasePanel() => this._grid.TranslatePoint(new Point(this._gridX, this._gridY), this._basePanel);
}
