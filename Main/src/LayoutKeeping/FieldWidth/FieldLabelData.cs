/*
 * Backs one field's row in the width setting window. It asks the controller for the field's width
 * and for the level that supplied it, using the target level chosen in the window, and formats
 * both as text. The computed properties are not stored, so Notify must be called after the
 * window's target or the widths change. UpdateWidth pushes the current width into the grid's field
 * layouts, and the static helpers convert between width text and FieldLength.
 */
namespace Main.LayoutKeeping.FieldWidth;

using DataStructure;
using Infragistics.Windows.DataPresenter;
using System;
using System.Windows;
using UiSupporting.DataGrid;
using UiSupporting.Mvvm;
using UtilitiesLib.Basic;

public class FieldLabelData : AbstractViewModel {

    public const string AutoWidthString = "*";

    private readonly IField                    _field;
    private readonly DataGridFieldWidthController _fieldWidthController;
    private readonly FieldWidthSettingWindow      _window;

    public string     Name       => _field.Name;
    public string     WidthType  => GetWidthType();
    public string     Width      => GetWidthString();

    /// <summary>
    /// Follows the window's info check box; an unchecked or indeterminate (null) state collapses
    /// the info.
    /// </summary>
    public Visibility InfoVisibility {
        get {
            if( ! _window.InfoVisibleCheckBox.IsChecked.GetValueOrDefault() )
                return Visibility.Collapsed;

            return Visibility.Visible;
        }
    }

    public FieldLabelData( IField field, DataGridFieldWidthController fieldWidthController, FieldWidthSettingWindow window ){
        _field           = field;
        _fieldWidthController = fieldWidthController;
        _window          = window;
    }

    internal void Notify(){
        OnPropertyChanged( nameof( WidthType ) );
        OnPropertyChanged( nameof( Width ) );
        OnPropertyChanged( nameof( InfoVisibility ) );
    }

    internal void UpdateWidth( FieldLayoutCollection fieldLayouts ){
        var length = GetWidth();

        _fieldWidthController.UpdateFieldLabelWidth( fieldLayouts, _field, length );
    }

    /// <summary>
    /// Only the level that supplied the width is kept here; the width itself is discarded.
    /// </summary>
    private string GetWidthType(){
        var targetType =  _window.GetTargetType();
        _fieldWidthController.GetFieldWidth( _field, targetType, out var resultType );

        return GetWidthTypeName( resultType );
    }

    /// <summary>
    /// Null gives an empty string and auto gives the asterisk. Any other width is rounded to a
    /// whole number, so 120.6 becomes "121".
    /// </summary>
    public static string GetWidthString( FieldLength? length ){
        if( ! length.HasValue )
            return "";

        if( length.Value.IsAuto )
            return AutoWidthString;

        return length.Value.Value.ToString( "F0" );
    }

    private string GetWidthString(){
        return GetWidthString( GetWidth() );
    }

    private FieldLength GetWidth(){
        var targetType = _window.GetTargetType();
        return _fieldWidthController.GetFieldWidth( _field, targetType, out _ );
    }

    /// <summary>
    /// Null is treated as empty text. After ToHankaku and trimming, an asterisk means auto and a
    /// number gives a fixed width, so " 80 " becomes 80. Anything else, including empty text,
    /// yields null.
    /// </summary>
    public static FieldLength? ParseFieldWidth( string? text ){
        var hankaku = ( text ?? "" ).ToHankaku().Trim();
        if( hankaku == AutoWidthString )
            return DataGridFieldWidthController.AutoWidth;

        if( double.TryParse( hankaku, out var d ) )
            return new FieldLength( d );

        return null;
    }

    private static string GetWidthTypeName( DataGridFieldWidthType type ) =>
        type switch {
            DataGridFieldWidthType.SystemDefault     => "システム値",
            DataGridFieldWidthType.DbShared   => "DB共有値",
            DataGridFieldWidthType.TableCommon=> "テーブル共通値",
            DataGridFieldWidthType.Individual => "個別値",
            _                                 => throw new ArgumentOutOfRangeException( nameof( type ), type, null )
        };

}
