/*
 * Helpers that configure an editable Infragistics combo for plain value lists and can fill it with
 * consecutive integers as text items.
 */
using System.Collections;
using System.Linq;

using UiSupporting.ComboEditor;
using UiSupporting.UiUtilities;

using Infragistics.Controls.Editors;
#nullable enable

namespace Main.Card.ItemLayout.Properties
{
  public static class PropertyPartExtensions
  {
    public static void SetupEditComboEditor(XamComboEditorTextBox comboEditor)
    {
      ControlUtility.SetupEditComboEditor(comboEditor, null);
      // SelectedValue reads each item's Value; filtering and autocomplete are switched off.
      comboEditor.SelectedValuePath = nameof(ComboEditorTextItem.Value);
      comboEditor.AllowFiltering = false;
      comboEditor.AutoComplete = false;
    }

    public static void SetupIntEditComboEditor(this XamComboEditorTextBox comboEditor, int start, int count)
    {
      SetupEditComboEditor(comboEditor);
      comboEditor.ItemsSource = GetCountItems(start, count);
    }

    public static IEnumerable GetCountItems(int start, int count)
    {
      // For example, start 1 and count 3 give the items "1", "2" and "3"; a negative count makes
      // Enumerable.Range throw.
      return Enumerable.Range(start, count).Select(i => new ComboEditorTextItem(i.ToString())).ToArray();
    }
  }
}
