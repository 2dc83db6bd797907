/*
 * Shows one three-state permission value (true, false or null for unset) as a check box. The value
 * arrives through the attached CellValue property or the CellValue setter, and is redrawn by
 * UpdateUi. Each Checked or Unchecked event moves the value to the next state and redraws. An
 * explicitly set value is drawn bold at full opacity. An unset value shows its DefaultValue in
 * normal weight at half opacity. The Checked and Unchecked handlers are guarded by _checkBlock, so
 * setting IsChecked inside UpdateUi does not advance the value again.
 */
using System.Windows;
using System.Windows.Controls;
using Infragistics.Windows;

namespace Main.DbShare.Permissions;

public partial class PermissionsCheckBoxCell : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Registered as attached so it can be set from a binding. OnCellValueChanged ignores null new
    /// values, which leaves the previous cell in place.
    /// </summary>
    public static readonly DependencyProperty CellValueProperty = DependencyProperty.RegisterAttached(
        "CellValue", typeof(PermissionsViewCell), typeof(PermissionsCheckBoxCell),
        new PropertyMetadata(null, OnCellValueChanged));

    private readonly UiSupporting.UiUtilities.NonReentrantBlock _checkBlock = new UiSupporting.UiUtilities.NonReentrantBlock();

    private UIElement _checkBoxElement;

    private PermissionsViewCell _cellValue;

    public PermissionsViewCell CellValue
    {
        get
        {
            return _cellValue;
        }
        set
        {
            SetCellValue(value);
        }
    }

    public PermissionsCheckBoxCell()
    {
        InitializeComponent();
        TargetCheckBox.Loaded += TargetCheckBoxLoaded;
        TargetCheckBox.Checked += UiSupporting.UiUtilities.NonReentrant.GetRouted(Checked, _checkBlock);
        TargetCheckBox.Unchecked += UiSupporting.UiUtilities.NonReentrant.GetRouted(Unchecked, _checkBlock);
    }

    private static void OnCellValueChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
    {
        if (sender is PermissionsCheckBoxCell permissionsCheckBoxCell && e.NewValue != null)
        {
            permissionsCheckBoxCell.CellValue = (PermissionsViewCell)e.NewValue;
        }
    }

    /// <summary>
    /// The CheckIcon part exists only once the template is applied. Until it is found the handler
    /// stays attached and retries on later Loaded events. After it is found, UpdateUi runs so the
    /// opacity is applied.
    /// </summary>
    private void TargetCheckBoxLoaded(object sender, RoutedEventArgs e)
    {
        if (!TargetCheckBox.IsVisible)
        {
            return;
        }

        FrameworkElement descendantFromName = Utilities.GetDescendantFromName(TargetCheckBox, "CheckIcon");
        if (descendantFromName != null)
        {
            _checkBoxElement = Utilities.GetParent(descendantFromName) as UIElement;
            UpdateUi();
            TargetCheckBox.Loaded -= TargetCheckBoxLoaded;
        }
    }

    private void Checked(object sender, RoutedEventArgs e)
    {
        SetNextValue();
    }

    private void Unchecked(object sender, RoutedEventArgs e)
    {
        SetNextValue();
    }

    /// <summary>
    /// Cycles null → true → false → null. For example, an unset cell becomes true on the first
    /// click, false on the second and unset again on the third. The cell object is changed in
    /// place, so _cellValue must already be set.
    /// </summary>
    private void SetNextValue()
    {
        PermissionsViewCell cellValue = _cellValue;
        if (cellValue.Value.HasValue)
        {
            if (cellValue.Value == true)
            {
                cellValue.Value = false;
            }
            else
            {
                cellValue.Value = null;
            }
        }
        else
        {
            cellValue.Value = true;
        }

        UpdateUi();
    }

    private void SetCellValue(PermissionsViewCell cellValue)
    {
        _cellValue = cellValue;
        UpdateUi();
    }

    private void UpdateUi()
    {
        using (_checkBlock.Guard())
        {
            PermissionsViewCell cellValue = _cellValue;
            // When Value is null the box mirrors DefaultValue, so an inherited state stays visible
            // even though nothing is set.
            TargetCheckBox.IsChecked = cellValue.Value ?? cellValue.DefaultValue;
            TargetCheckBox.FontWeight = (cellValue.Value.HasValue ? FontWeights.Black : FontWeights.Normal);
            TargetCheckBox.Content = cellValue.Text;
            if (_checkBoxElement != null)
            {
                // This stays null until TargetCheckBoxLoaded finds the icon's parent, so earlier
                // updates skip the opacity change.
                _checkBoxElement.Opacity = (cellValue.Value.HasValue ? 1.0 : 0.5);
            }
        }
    }
}
