/*
 * A layout editing mode exposes its cursor, a shared ModeParam, Begin and End hooks and mouse
 * handlers taking a point; only MouseDown returns a value.
 */
using System.Windows;
using System.Windows.Input;

namespace Main.Card.ItemLayout.Modes
{
    /// <summary>
    /// アイテムのレイアウト編集での操作モードによる処理を実装するインターフェースです。
    /// </summary>
    internal interface IOperationMode
    {
        ModeParam ModeParam { get; set; }
        Cursor Cursor { get; }
        void Begin();
        void End();
        void MouseMove(Point point);
        bool MouseDown(Point point);
        void MouseUp(Point point);
    }
}
