/*
 * Wraps a terminal ID as a combo box item value. Equality and hashing use only that ID, so two
 * items with the same terminal compare equal. The display text is always the fixed unknown-PC
 * label.
 */
using WebApiCommon.License;

namespace Main.Cti.DestGroup
{
    /// <summary>
    /// 端末IDコンボボックスの内部的な値の型
    /// </summary>
    public class TerminalComboValue
    {
        public const string UnknownPcName = "<不明なPC>";

        public TerminalId TerminalId { get; }

        public TerminalComboValue(TerminalId terminalId)
        {
            TerminalId = terminalId;
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            // The exact runtime type must match, so a subclass instance never equals a base
            // instance and Equals stays symmetric.
            if (obj.GetType() != GetType())
            {
                return false;
            }

            return TerminalId == ((TerminalComboValue)obj).TerminalId;
        }

        public override int GetHashCode()
        {
            return TerminalId.GetHashCode();
        }

        public override string ToString()
        {
            return UnknownPcName;
        }
    }
}
