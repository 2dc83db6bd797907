using System;
using System.Linq;
using CommonData;
using DataStructure.Config;
using WebApiCommon.License;

namespace Main.Data
{
    /// <summary>
    /// ProgramData\pc_property.json: the licence code of this PC (hex of <see cref="Sub.LData"/>), the PC's display
    /// name and the options the licence server assigned. It is written from the licence server's answers only.
    /// </summary>
    public class PcProperty
    {
        public string LicenseCode { get; set; }

        public string TerminalName { get; set; }

        public string OwnerName { get; set; }

        public OptionResult[] Options { get; set; }

        /// <summary>
        /// The options that are valid today. An option type this version does not know is kept, so that
        /// <see cref="Restriction.SetOptions"/> refuses it.
        /// </summary>
        public OptionArg[] GetValidOptionArgs()
        {
            return (Options ?? new OptionResult[0])
                .Where(option => option != null && option.IsValidNow())
                .Select(option => new OptionArg(option.GetOptionType()))
                .ToArray();
        }

        public void CopyTo(PcProperty target)
        {
            target.LicenseCode = LicenseCode;
            target.TerminalName = TerminalName;
            target.OwnerName = OwnerName;
            target.Options = Options;
        }
    }
}
