/*
 * Holds the choices for creating a database (name, target folder, restriction, optional tables,
 * CTI settings) and raises PropertyChanged so bound views can refresh. DbName and BaseFolder are
 * trimmed, with null stored as empty, and the two derived paths are built from them. GetTableCount
 * builds a CreationSetting from this object to count the tables the current flags yield.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.ComponentModel;

namespace Main.DbCreation
{
    public class DbCreationData : INotifyPropertyChanged
    {
        public DataStructure.Config.Restriction Restriction { get; set; }
        private string _dbName;
        public string DbName
        {
            get { return _dbName; }
            set
            {
                // Null becomes "" and whitespace is stripped, so "  sales " is stored as "sales".
                _dbName = value == null ? "" : value.Trim();
                OnPropertyChanged();
            }
        }
        private string _baseFolder;
        public string BaseFolder
        {
            get { return _baseFolder; }
            set
            {
                _baseFolder = value == null ? "" : value.Trim();
                OnPropertyChanged();
            }
        }

        public string DbSubFolder
        {
            get
            {
                // With BaseFolder "C:\data" and DbName "sales" this yields "C:\data\sales_files".
                return Path.Combine(_baseFolder, _dbName + "_files");

            }
        }
        public string DbSettingPath
        {
            get
            {
                // With the same values this yields "C:\data\sales.ffdb".
                return Path.Combine(_baseFolder, _dbName + ".ffdb");

            }
        }
        /// <summary>
        /// データベース生成時にデフォルトとは違う独自の処理を行う場合に指定
        /// </summary>
        public Action<DataStructure.IDatabase> CustomAction { get; set; }

        public bool UseCti { get; set; }
        public bool SaveCallHistory { get; set; }
        /// <summary>
        /// True only when CTI is used and call history saving is on.
        /// </summary>
        public bool CallHistoryTable { get { return UseCti && SaveCallHistory; } }
        public bool UseImeAutoMode { get; set; }
        public bool UseDefinedTables { get; set; }
        public bool ReservationTable { get; set; }
        public bool ReservationCourse { get; set; }
        public bool ReservationPlace { get; set; }
        public bool OrderTable { get; set; }
        public bool OrderCommodityStock { get; set; }
        public bool OrderDriver { get; set; }
        public bool ProjectTable { get; set; }
        public bool InquiryTable { get; set; }
        public bool ShopTable { get; set; }
        CtiCustomCreationSetting _ctiCustom = null;
        public CtiCustomCreationSetting CtiCustom
        {
            get { return _ctiCustom; }
            set
            {
                _ctiCustom = value;
            }
        }
        public bool HasChildRecords()
        {
            // Only order and project tables count as having child records.
            if (OrderTable || ProjectTable) return true;

            return false;
        }
        public int GetTableCount()
        {
            // A new CreationSetting is built on each call, so the count follows the current flags.
            var setting = new CreationSetting(this);
            return setting.TableCount;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public void NotifyPropertyChanged()
        {
            // A null name tells listeners that every property changed, since the bool
            // auto-properties raise no notification of their own.
            OnPropertyChanged(null);
        }
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
