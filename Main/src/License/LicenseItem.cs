using System.Collections.Generic;
using CommonData;
using WebApiCommon.License;

namespace Main.License
{
    /// <summary>
    /// A row of the licence grid: one licence with the options assigned to it, or (summary row) the count of
    /// options not assigned yet.
    /// </summary>
    public class LicenseItem
    {
        private readonly Dictionary<OptionType, string> _optionTexts = new Dictionary<OptionType, string>();

        public LicenseId LicenseId { get; }
        public string LicenseToken { get; }
        public string Name { get; }
        public bool IsAssigned { get; }

        /// <summary>False for the summary row.</summary>
        public bool IsNormalItem { get; }

        public string CtiCountMax => GetOptionText(OptionType.CtiCountMax);
        public string DbRecordsMax => GetOptionText(OptionType.DbRecordsMax);

        public LicenseItem(LicenseResult licenseResult)
        {
            LicenseId = licenseResult.License;
            LicenseToken = licenseResult.Token;
            Name = licenseResult.TerminalName;
            IsAssigned = !licenseResult.Terminal.IsEmpty;
            IsNormalItem = true;
        }

        public LicenseItem(Dictionary<OptionType, int> noAssignOptionCounts)
        {
            Name = "(未割り当て)";
            IsNormalItem = false;
            foreach (var pair in noAssignOptionCounts)
            {
                _optionTexts[pair.Key] = $"{pair.Value}個";
            }
        }

        public void SetOption(OptionResult optionResult)
        {
            _optionTexts[optionResult.GetOptionType()] = GetDisplayString(optionResult);
        }

        /// <summary>
        /// An option can go to an assigned licence that has no option of that type yet.
        /// </summary>
        public bool CanAssignOption(OptionType optionType)
        {
            return IsNormalItem && IsAssigned && !_optionTexts.ContainsKey(optionType);
        }

        /// <summary>
        /// "～2027/03/31" for an option valid until that day.
        /// </summary>
        public static string GetDisplayString(OptionResult optionResult)
        {
            return "～" + optionResult.GetLimitDate().ToString("yyyy/MM/dd");
        }

        private string GetOptionText(OptionType optionType)
        {
            return _optionTexts.TryGetValue(optionType, out var text) ? text : null;
        }
    }
}
