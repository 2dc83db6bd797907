/*
 * Keeps the latest license query results, which UpdateResults replaces all at once, and answers
 * display queries on unassigned licenses and options. Before the first UpdateResults call, the
 * getters return an empty array, 0 or null.
 */
using System.Collections.Generic;
using System.Linq;
using CommonData;
using UtilitiesLib.Basic;
using WebApiCommon.License;

namespace Main.License
{
    public class OwnerLicensesInfo
    {
        private List<LicenseItem> _gridLicenseItemList;
        private List<LicenseItem> _noAssignLicenseList;
        private List<OptionResult> _noAssignOptionList;
        private Dictionary<OptionType, int> _noAssignOptionCountDic;

        /// <summary>
        /// The lists and dictionary are stored by reference, not copied.
        /// </summary>
        public void UpdateResults(
            List<LicenseItem> gridItemList,
            List<LicenseItem> noAssignItemList, List<OptionResult> noAssignOptionList, Dictionary<OptionType, int> noAssignOptionCountDic)
        {
            _gridLicenseItemList = gridItemList;
            _noAssignLicenseList = noAssignItemList;
            _noAssignOptionList = noAssignOptionList;
            _noAssignOptionCountDic = noAssignOptionCountDic;
        }

        /// <returns>未割り当てライセンス表示用。0件はEmpty配列</returns>
        public string[] GetNoAssignLicenseTokens()
        {
            if (_noAssignLicenseList == null)
            {
                return ConstData.EmptyStrings;
            }

            return _noAssignLicenseList.Select(GetLicenseToken).ToArray();
        }

        private static string GetLicenseToken(LicenseItem item)
        {
            var value = item.LicenseToken;
            // A null or empty token is shown as the fixed placeholder text.
            return string.IsNullOrEmpty(value) ? "L-----" : value;
        }

        public int GetNoAssignedOptionCount(OptionType optionType)
        {
            if (_noAssignOptionCountDic == null)
            {
                return 0;
            }

            // A missing key leaves value at 0, so absent option types count as zero.
            _noAssignOptionCountDic.TryGetValue(optionType, out var value);
            return value;
        }

        public OptionResult[] GetNoAssignedOptions(OptionType optionType, bool shrinkForSameLimit)
        {
            if (_noAssignOptionList == null)
            {
                // This returns null instead of an empty array, unlike GetNoAssignLicenseTokens.
                return null;
            }

            OptionResult[] results = _noAssignOptionList.Where(optionResult => optionResult.GetOptionType() == optionType)
                .ToArray();
            // Sorts ascending by Limit. Array.Sort is not stable, so for equal limits the result
            // does not have to follow list order.
            System.Array.Sort(results, new LimitComparer());

            if (!shrinkForSameLimit)
            {
                return results;
            }
            var resultList = new List<OptionResult>(results.Length);
            // Because the array is sorted, keeping only items whose Limit differs from the last
            // kept one leaves one per distinct Limit: limits 5, 3, 5, 7 sort to 3, 5, 5, 7 and
            // shrink to 3, 5, 7.
            var backExpirationYmd = int.MinValue;
            foreach (var optionResult in results)
            {
                if (backExpirationYmd != optionResult.Limit)
                {
                    resultList.Add(optionResult);
                    backExpirationYmd = optionResult.Limit;
                }
            }
            return resultList.ToArray();
        }

        private class LimitComparer : System.Collections.Generic.IComparer<OptionResult>
        {
            public int Compare(OptionResult x, OptionResult y)
            {
                return x.Limit - y.Limit;
            }
        }
    }
}
