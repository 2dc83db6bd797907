using System;
using CommonData;
using DataStructure.Config;
using Main.Data;
using Main.Data.Sub;
using UtilitiesLib.Basic;
using WebApiCommon.License;
using Xunit;

namespace Brirarel.Tests.MainStart
{
    /// <summary>
    /// What Starter.GetRestriction decides from pc_property.json: PRO only for a licence code of this terminal
    /// (Starter.GetValidLData), with the options valid today; anything else is the standard edition.
    /// </summary>
    public class LicenseDecisionTests
    {
        /// <summary>
        /// Every validity check in this class is made against terminal 1001.
        /// </summary>
        private static readonly TerminalId ThisTerminal = TerminalId.Get(1001);

        [Fact]
        public void MissingOrBrokenCodeGivesNoLicence()
        {
            Assert.Null(LData.Parse(null));
            Assert.Null(LData.Parse("xyz"));
        }

        [Fact]
        public void CodeOfAnotherTerminalOrWithoutLicenceIsNotValid()
        {
            // A code survives GetCode then Parse; a code for terminal 2002 still parses but is not
            // valid on terminal 1001.
            var foreign = LData.Parse(new LData {Terminal = TerminalId.Get(2002), License = LicenseId.Get(7)}.GetCode());
            Assert.NotNull(foreign);
            Assert.False(foreign.IsValid(ThisTerminal));

            // Licence 0 counts as no licence, even when the terminal matches.
            var noLicense = LData.Parse(new LData {Terminal = ThisTerminal, License = LicenseId.Get(0)}.GetCode());
            Assert.False(noLicense.IsValid(ThisTerminal));

            var own = LData.Parse(new LData {Terminal = ThisTerminal, License = LicenseId.Get(7)}.GetCode());
            Assert.True(own.IsValid(ThisTerminal));
        }

        [Fact]
        public void OnlyOptionsValidTodayRaiseTheLimits()
        {
            // Option limits are date serials compared with today's serial: a limit 30 days ahead
            // counts, yesterday's does not.
            var today = TimeUtility.GetDateSerial(DateTime.Today);
            var property = new PcProperty
            {
                Options = new[]
                {
                    new OptionResult {Type = (int)OptionType.DbRecordsMax, IsValid = true, Limit = today + 30},
                    new OptionResult {Type = (int)OptionType.CtiCountMax, IsValid = true, Limit = today - 1},
                },
            };

            var restriction = Restriction.GetPro();
            restriction.SetOptions(property.GetValidOptionArgs());

            // Only the unexpired DbRecordsMax option applies, and it sets TotalRecordCount to
            // 1000000.
            Assert.Equal(1000000, restriction.TotalRecordCount);
            // The expired CtiCountMax option leaves CtiPopupCount at its PRO value.
            Assert.Equal(Restriction.GetPro().CtiPopupCount, restriction.CtiPopupCount);
        }

        [Fact]
        public void UnknownOptionStopsTheStart()
        {
            var today = TimeUtility.GetDateSerial(DateTime.Today);
            var property = new PcProperty
            {
                Options = new[] {new OptionResult {Type = 99, IsValid = true, Limit = today + 1}},
            };

            // Starter.GetRestriction turns this into null: "未知のオプション", exit 4.
            Assert.Throws<UnknownOptionException>(() => Restriction.GetPro().SetOptions(property.GetValidOptionArgs()));
        }
    }
}
