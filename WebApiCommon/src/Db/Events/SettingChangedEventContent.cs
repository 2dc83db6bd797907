/*
 * Event data for a settings change, carrying a settings set with its age.
 */
namespace WebApiCommon.Db.Events
{
    public class SettingChangedEventContent
    {
        public DbSettingsContent Settings { get; set; }
    }
}
