/*
 * Holds one field label for binding: its name, its data type and a caption flag that is also
 * exposed as a Visibility.
 */
using System.Windows;

namespace Main.FileExchange.TableMaking {
    public class FieldLabelData {
        #region ■ プロパティ

        public string Name { get; set; }
        public string DataType { get; set; }
        public bool IsCaption { get; set; }

        public Visibility CaptionVisibility {
            get {
                return IsCaption ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        #endregion

    }
}
