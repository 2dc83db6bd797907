using System;

namespace Main.Data
{
    /// <summary>
    /// Content of a database's setting file (.ffdb, XML). The data itself lives in the "&lt;name&gt;_files" folder
    /// beside it; the setting file is what the user opens.
    /// </summary>
    public class DbSettingFile
    {
        public string AppName { get; set; }

        /// <summary>Version of the program that wrote the file.</summary>
        public string Version { get; set; }

        /// <summary>Set when the database was made new on this PC (not unpacked or downloaded).</summary>
        public DateTime? CreationDateTime { get; set; }

        public static DbSettingFile Create(bool isNewDb = true)
        {
            return new DbSettingFile
            {
                AppName = MainInfo.AppName,
                Version = AppData.ProductVersion?.ToString(),
                CreationDateTime = isNewDb ? DateTime.Now : (DateTime?)null,
            };
        }
    }
}
