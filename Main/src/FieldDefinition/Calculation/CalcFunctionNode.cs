/*
 * Wraps one function description for the function picker. The name and meaning are normalized once
 * at construction so that each filter pass only needs substring checks. Functions whose Exists
 * flag is false show their name through NotExistsDisplayName, and DisplayName is empty for them,
 * which lets the view style the two cases differently.
 */
using UtilitiesLib.Basic;
using DataStructure.Calculation.Function;

namespace Main.FieldDefinition.Calculation
{
    public class CalcFunctionNode : CalcNode
    {
        private readonly PublicFunctionInfo _info;
        private readonly string _normalizedName;
        private readonly string _normalizedMeaning;

        public override string DisplayName { get { return Exists ? Name : ""; } }
        public override string NotExistsDisplayName { get { return Exists ? "" : Name; } }
        public override string SubInfo { get { return _info.Meaning; } }

        public FunctionCategory Category { get { return _info.Category; } }
        public string Name { get { return _info.Name; } }
        public bool HasParam { get { return _info.HasParam; } }
        public string Title { get { return _info.Title; } }
        public string Description { get { return _info.Description; } }
        public bool Exists { get { return _info.Exists; } }

        public CalcFunctionNode(PublicFunctionInfo info)
        {
            _info = info;

            _normalizedName = NormalizeText(info.Name);
            _normalizedMeaning = NormalizeText(info.Meaning);
        }

        /// <summary>
        /// Matches when either normalized text contains the filter. An empty filter matches
        /// everything, because Contains("") is always true.
        /// </summary>
        public bool ShouldShow(string normalizedText)
        {
            var shouldShow = _normalizedName.Contains(normalizedText)
                             || _normalizedMeaning.Contains(normalizedText);

            // A function hidden by the filter is also deselected.
            if (!shouldShow) IsSelected = false;

            return shouldShow;
        }

        public static string NormalizeText(string text)
        {
            // Null becomes "", which is trimmed and then passed to StringUtility.Normalize. Filter
            // text should go through this same method so that both sides compare alike.
            return StringUtility.Normalize((text ?? "").Trim());
        }
    }
}
