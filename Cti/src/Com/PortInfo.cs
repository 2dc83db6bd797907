/*
 * Describes one serial port found during detection, takes its number from the name, and turns any
 * detection result into the ComInfo used to start a CTI.
 */
using System.Text;

namespace Cti.Com
{
    public class PortInfo(string portName)
    {
        public string PortName { get; private set; } = portName;
        public int PortNo { get; private set; } = GetPortNo(portName);

        public PortType PortType { get; set; } = PortType.None;
        public string Description { get; set; } = "";
        public DetectedResult DetectedResult { get; set; } = null;

        /// <summary>
        /// Parses the text after the first three characters: "COM12" gives 12, while null, names of
        /// three characters or fewer, and non-numeric tails give 0.
        /// </summary>
        public static int GetPortNo(string portName)
        {
            int ret = 0;
            if (portName != null && portName.Length > 3)
            {
                int.TryParse(portName.Substring(3), out ret);
            }
            return ret;
        }

        public ComInfo GetComInfo()
        {
            return new ComInfo()
            {
                CtiType = DetectedResult == null ? CtiType.None : DetectedResult.CtiType,
                PortName = PortName
            };
        }

        public override string ToString()
        {
            var str = new StringBuilder();
            str.Append(PortName);

            if (!string.IsNullOrEmpty(Description))
                str.AppendFormat(" ({0})", Description);

            return str.ToString();
        }
    }
}
