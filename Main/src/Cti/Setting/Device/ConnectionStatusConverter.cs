/*
 * Turns a connection status into values for a UI binding. A string target gets a label when the
 * value equals ConnectionStatus.Connect and null otherwise. A bool target gets false for Connect
 * and true for any other value, so a control can be disabled while connected.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Main.Cti.Setting.Device
{
    public class ConnectionStatusConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (targetType == typeof(string))
            {
                if (ConnectionStatus.Connect.Equals(value))
                {
                    return "（接続中）";
                }
                return null;
            }
            if (targetType == typeof(bool))
            {
                if (ConnectionStatus.Connect.Equals(value))
                {
                    return false;
                }
                return true;
            }
            return null;
        }

        /// <summary>
        /// Only one-way binding is supported, and any write-back throws.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException("ConnectionStatusConverter.ConvertBack");
        }
    }
}
