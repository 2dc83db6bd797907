/*
 * Nine database functions with implicit values 0 through 8, so inserting a member shifts the
 * numbers of all members after it.
 */
namespace DataStructure.Permissions
{
    /// <summary>
    /// データベースの機能タイプを表します。
    /// </summary>
    public enum DbFunctionType
    {
        Packing = 0,
        CamineRaEdit,
        OutputTemplateAdd,
        CtiOnOff,
        CtiDeviceSetting,
        CtiPopupSetting,
        CtiCustomSetting,
        CtiGroupDef,
        GlobalSetting,
    }
}
