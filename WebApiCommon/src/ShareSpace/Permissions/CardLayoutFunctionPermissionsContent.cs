/*
 * Nullable permission flags for card layout functions, where null means unset at this level. Merge
 * fills each unset flag from a parent and returns this same instance. HasValue reports whether any
 * flag is set.
 */
namespace WebApiCommon.ShareSpace.Permissions
{
    public class CardLayoutFunctionPermissionsContent :
        IMergeable<CardLayoutFunctionPermissionsContent>
    {
        public bool? CamineRaEdit { get; set; }
        public bool? CamineRaDisplay { get; set; }

        public bool HasValue()
        {
            return CamineRaEdit.HasValue ||
                CamineRaDisplay.HasValue;
        }

        public CardLayoutFunctionPermissionsContent Merge(CardLayoutFunctionPermissionsContent parent)
        {
            if (parent == null)
            {
                return this;
            }

            // A set value wins even when it is false: false here and true in the parent stays
            // false.
            CamineRaEdit = CamineRaEdit ?? parent.CamineRaEdit;
            CamineRaDisplay = CamineRaDisplay ?? parent.CamineRaDisplay;

            return this;
        }
    }
}
