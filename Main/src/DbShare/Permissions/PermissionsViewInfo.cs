/*
 * Data classes behind the permissions views. A PermissionsViewInfo holds a title, a label and
 * rows. Each row can nest another info through ChildInfo, and each row carries cells with default
 * and tri-state values.
 */
using System.Linq;
using WebApiCommon.ShareSpace.Permissions;

namespace Main.DbShare.Permissions
{
    /// <summary>
    /// The DisplayName attributes supply the column headers of the text view.
    /// </summary>
    public class PermissionsTextViewRecord
    {
        [System.ComponentModel.DisplayName("項目")]
        public string Item { get; set; }

        [System.ComponentModel.DisplayName("禁止内容")]
        public string Text { get; set; }
    }

    public class PermissionsViewInfo
    {
        public string Title { get; set; }
        public string Label { get; set; }
        public PermissionsViewRecord[] Records { get; set; }

        public string GetError()
        {
            // A null or empty Records array returns a message naming the label; otherwise null
            // means no error.
            if (Records?.Any() != true)
            {
                return $"設定対象（{Label}）がありません。";
            }
            return null;
        }
    }

    public class PermissionsViewRecord
    {
        public int Key { get; set; }
        public long LongKey { get; set; }
        public string Name { get; set; }
        public PermissionsViewCell[] Cells { get; set; }
        public PermissionsViewInfo ChildInfo { get; set; }
        /// <summary>
        /// Null when the row has no child info.
        /// </summary>
        public string ChildLabel => ChildInfo?.Label;
    }

    public class PermissionsViewCell
    {
        public string Text { get; set; }
        public bool DefaultValue { get; set; }
        public bool? Value { get; set; }
    }
}
