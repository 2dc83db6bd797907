/*
 * Carries the help text for a built-in function and formats its title line from a given name.
 */
using System;
using System.Text;

namespace DataStructure.Calculation.Function
{
    [AttributeUsage(AttributeTargets.Method)]
    class FunctionUsageAttribute : Attribute
    {
        public string Meaning { get; }

        public string ParamsText { get; }

        public string ReturnText { get; }

        public string Description { get; }

        public bool Exists { get; }

        public FunctionUsageAttribute(
            string meaning,
            string paramsText,
            string returnText,
            string description,
            bool exists = true)
        {
            Meaning = meaning;
            ParamsText = paramsText;
            ReturnText = returnText;
            Description = description;
            Exists = exists;
        }

        /// <summary>
        /// With Exists false, only the name is returned. Otherwise the title is name(ParamsText)
        /// plus " → ReturnText" when that text is not empty, so IsBlank's usage with ISBLANK gives
        /// ISBLANK(値*) → 論理値(BOOL)* and Error's with ERROR gives ERROR([エラーメッセージ]).
        /// </summary>
        public string GetTitle(string name)
        {
            if (!Exists)
            {
                return name;
            }

            var sb = new StringBuilder($"{name}({ParamsText})");
            if (!string.IsNullOrEmpty(ReturnText))
            {
                sb.Append($" → {ReturnText}");
            }
            return sb.ToString();
        }
    }
}
