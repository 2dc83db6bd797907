/*
 * Turns enum values into combo-box items. The text is the name from NameAttribute when there is
 * one, and the value's ToString otherwise. CreateItemsFromEnum passes every value of an enum type
 * to CreateItemsFromEnums.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommonData;
using Infragistics.Windows.Editors;

namespace UiSupporting.UiUtilities {
    public class ItemCreator {
        #region Methods

        public static ComboBoxDataItem[] CreateItemsFromEnum(Type enumType) {
            return CreateItemsFromEnums(Enum.GetValues(enumType).Cast<Enum>());
        }

        public static ComboBoxDataItem[] CreateItemsFromEnums(IEnumerable<Enum> enums) {
            return enums
                .Cast<Enum>()
                .Select(e => new { e, text = NameAttribute.GetName(e) ?? e.ToString() })
                .Select(a => new ComboBoxDataItem(a.e, a.text))
                .ToArray();
        }
        #endregion
    }

}
