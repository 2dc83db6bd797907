/*
 * A WPF user control wraps a check box so that each click cycles a nullable permission value
 * through null, true and false. The Checked and Unchecked handlers run through a non-reentrant
 * block. They either advance the value or, when NoEditAction is set, redraw the current state and
 * call that action. Every property change goes through SetValueAndUpdate into UpdateUi. UpdateUi
 * holds the same block while it writes IsChecked, font weight and icon opacity.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using UiSupporting;
using UiSupporting.UiUtilities;

namespace Main.DbShare.Permissions;

[System.Windows.Markup.ContentProperty("Text")]
public partial class PermissionsCheckBox : System.Windows.Controls.UserControl
{
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.RegisterAttached("Text", typeof(string), typeof(PermissionsCheckBox), new PropertyMetadata("", OnTextChanged));
    private UIElement? _checkBoxElement;
    private bool _useDefaultValue;
    private bool? _defaultValue;
    private bool? _value;

    public string? Text
    {
        get { return (string)GetValue(TextProperty); }
        set { SetValue(TextProperty, value); }
    }
    /// <summary>
    /// Copies the new text into the inner check box's Content.
    /// </summary>
    private static void OnTextChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
    {
        (sender as PermissionsCheckBox)!.TargetCheckBox.Content = e.NewValue;
    }

    public Action? NoEditAction { get; set; }

    public bool UseDefaultValue
    {
        get { return _useDefaultValue; }
        set { SetValueAndUpdate(ref _useDefaultValue, value); }
    }

    public bool? DefaultValue
    {
        get { return _defaultValue; }
        set { SetValueAndUpdate(ref _defaultValue, value); }
    }

    public bool? Value
    {
        get { return _value; }
        set { SetValueAndUpdate(ref _value, value); }
    }

    readonly NonReentrantBlock _checkBlock = new NonReentrantBlock();
    //--------------------------------------------------------------------------
    public PermissionsCheckBox()
    {
        InitializeComponent();

        TargetCheckBox.Loaded += TargetCheckBoxLoaded;
        TargetCheckBox.Checked += NonReentrant.GetRouted(Checked, _checkBlock);
        TargetCheckBox.Unchecked += NonReentrant.GetRouted(Unchecked, _checkBlock);
    }
    //--------------------------------------------------------------------------
    private void SetValueAndUpdate<T>(ref T field, T value)
    {
        // Equal values return early, so setting a property to its current value does not redraw.
        if(Equals(field, value)) { return; }
        field = value;
        UpdateUi();
    }
    private void Checked(object sender, RoutedEventArgs e)
    {
        if(NoEditAction is not null)
        {
            // UpdateUi rewrites IsChecked from the unchanged _value, which undoes the user's click
            // before NoEditAction runs.
            e.SetHandled();
            UpdateUi();
            NoEditAction();
            return;
        }

        SetNextValue();
    }
    private void Unchecked(object sender, RoutedEventArgs e)
    {
        if(NoEditAction is not null)
        {
            e.SetHandled();
            UpdateUi();
            NoEditAction();
            return;
        }

        SetNextValue();
    }
    private void SetNextValue()
    {
        // Each click moves one step, null to true to false and back to null, and assigns through
        // Value so the display is redrawn.
        switch (_value)
        {
            case null:          //0 => 1
                Value = true;
                break;
            case true:          //1 => 2
                Value = false;
                break;
            default:            //2 => 0
                Value = null;
                break;
        }
    }
    private void TargetCheckBoxLoaded(object sender, RoutedEventArgs e)
    {
        // The icon is looked up by name inside the loaded template. Until it is found, this
        // handler stays attached, and after that it detaches.
        if (!TargetCheckBox.IsVisible) { return; }
        var icon = Infragistics.Windows.Utilities.GetDescendantFromName(TargetCheckBox, "CheckIcon");
        if (icon is null) { return; }

        _checkBoxElement = Infragistics.Windows.Utilities.GetParent(icon) as UIElement;
        UpdateUi();
        TargetCheckBox.Loaded -= TargetCheckBoxLoaded;
    }
    private void UpdateUi()
    {
        using (_checkBlock.Guard())
        {
            if(_useDefaultValue)
            {
                // An unset value shows the default, or checked if that is also null, in normal
                // weight with a half-faded icon. For example, null with default false shows
                // unchecked at 0.5 opacity, while an explicit value shows black weight at full
                // opacity.
                TargetCheckBox.IsChecked = _value ?? _defaultValue ?? true;
                TargetCheckBox.FontWeight = _value is null ? FontWeights.Normal : FontWeights.Black;
                if(_checkBoxElement is not null)
                {
                    _checkBoxElement.Opacity = _value is null ? 0.5 : 1;
                }
                return;
            }

            // Without defaults, null shows as checked.
            TargetCheckBox.IsChecked = _value ?? true;
            TargetCheckBox.FontWeight = FontWeights.Normal;
            if(_checkBoxElement is not null)
            {
                _checkBoxElement.Opacity = 1;
            }
        }
    }
}
