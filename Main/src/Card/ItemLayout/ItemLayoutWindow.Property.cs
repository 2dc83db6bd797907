/*
 * Declares four Grid subclasses that add no members, so each is just a distinct Grid type.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using DataStructure;
using Infragistics.Windows.Ribbon;
using Main.Card.Item;
using UiSupporting;
using UiSupporting.UiUtilities;

namespace Main.Card.ItemLayout {
	internal class PropertyInputGrid : Grid
	{
	}

	internal class PropertyRowSpaceGrid : Grid {
	}

	internal class PropertyGroupContentGrid : Grid {
	}

	internal class PropertyInfoGrid : Grid {
	}
}
