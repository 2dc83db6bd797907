/*
 * Pairs a terminal's raw numeric id with its name. ToString shows both: Id 5 named PC1 prints
 * "PC1(t.5)".
 */
using CommonData;

namespace WebApiCommon.License
{
    public class TerminalNameInfo
    {
        public long Id { get; set; }
        public string Name { get; set; }

        public TerminalId GetTerminalId()
        {
            return TerminalId.Get(Id);
        }

        public override string ToString()
        {
            return $"{Name}({GetTerminalId()})";
        }
    }
}
