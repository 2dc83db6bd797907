/*
 * A versioned set of named settings kept sorted by name: SetSetting replaces or adds by name,
 * GetSetting finds by name, and GetChangedContents lists settings whose data differ from a
 * previous set.
 */
using System.Collections.Generic;
using System.Linq;

namespace WebApiCommon.Db
{
    //共有データベース生成時(接続時)はDbInfoContent(ComDbからも流用可)で使用する
    //共有データベース削除時はDbInfoContent(ComDbからも流用可)で使用する
    public class DbSettingsContent
    {
        public long Age { get; set; }

        //DbAge値はDbRootSettingを使用した最新世代(Ageを参照すればわかるが、簡易判定向けに別途用意しておく)
        public long MinDbAge { get; set; }

        public DbSettingContent[] Settings { get; set; }

        public void SetSetting(DbSettingContent setting)
        {
            if (this.Settings == null || this.Settings.Length == 0)
            {
                this.Settings = new[] { setting };
                return;
            }

            // Keyed by Name, so a replacement leaves one entry per name; duplicate names already
            // in the array make ToDictionary throw.
            var list = this.Settings.ToDictionary(s => s.Name);
            list[setting.Name] = setting;

            // Re-sorted by name after each replacement; a first setting into an empty set skips
            // sorting.
            this.Settings = GetSettingArray(list.Values);
        }

        public DbSettingContent GetSetting(string settingName)
        {
            DbSettingContent[] settings = this.Settings;
            if (settings == null) { return null; }

            return settings.FirstOrDefault(s => s.Name == settingName);
        }

        public static DbSettingContent[] GetSettingArray(IEnumerable<DbSettingContent> contents)
        {
            return contents.OrderBy(content => content.Name).ToArray();
        }

        public DbSettingContent[] GetChangedContents(DbSettingsContent prevContent)
        {
            DbSettingContent[] prevSettings = prevContent?.Settings;
            // Without a previous set or without current settings, the current array is returned as
            // it is, possibly null.
            if (prevSettings == null || this.Settings == null) { return this.Settings; }

            var changedList = new List<DbSettingContent>();
            foreach (DbSettingContent setting in this.Settings)
            {
                DbSettingContent prev =
                    prevSettings.FirstOrDefault(p => p.Name == setting.Name);

                // A setting absent before counts as changed unless its data is null; settings
                // present only in the previous set are not reported.
                if (setting.Base64Data != prev?.Base64Data)
                {
                    changedList.Add(setting);
                }
            }

            return changedList.ToArray();
        }
    }
}
