// Stand-in for Microsoft.ServiceBus.Messaging.Filter and SqlFilter. SqlFilter evaluates comparisons
// of a user property with a number or a 'string' literal (=, !=, <>, <, <=, >, >=) joined by AND
// and OR (AND binds first). A comparison with a property the message lacks is false.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Microsoft.ServiceBus.Messaging
{
    public abstract class Filter
    {
        internal abstract bool Match(BrokeredMessage message);
    }

    public class SqlFilter : Filter
    {
        private static readonly Regex ComparisonRegex = new Regex(
            @"^\s*([A-Za-z_][A-Za-z0-9_.]*)\s*(=|!=|<>|<=|>=|<|>)\s*('(?:[^']|'')*'|-?\d+(?:\.\d+)?)\s*$");

        private readonly List<List<Func<BrokeredMessage, bool>>> _orTerms;

        /// <summary>
        /// Throws ArgumentException for an expression outside the grammar above.
        /// </summary>
        public SqlFilter(string sqlExpression)
        {
            SqlExpression = sqlExpression;
            // No parentheses, NOT, LIKE, IN or IS NULL, which the library's SQL filters accept.
            _orTerms = Regex.Split(sqlExpression, @"\s+OR\s+", RegexOptions.IgnoreCase)
                .Select(term => Regex.Split(term, @"\s+AND\s+", RegexOptions.IgnoreCase).Select(ParseComparison).ToList())
                .ToList();
        }

        public string SqlExpression { get; }

        internal override bool Match(BrokeredMessage message)
        {
            return _orTerms.Any(term => term.All(comparison => comparison(message)));
        }

        private static Func<BrokeredMessage, bool> ParseComparison(string text)
        {
            var match = ComparisonRegex.Match(text);
            if (!match.Success)
            {
                throw new ArgumentException("unsupported filter expression: " + text);
            }
            var name = match.Groups[1].Value;
            // A sys. name is looked up among user properties here; the library reads system
            // properties for it.
            if (name.StartsWith("user.", StringComparison.OrdinalIgnoreCase))
            {
                name = name.Substring("user.".Length);
            }
            var op = match.Groups[2].Value;
            var literal = match.Groups[3].Value;
            object value = literal.StartsWith("'")
                ? (object)literal.Substring(1, literal.Length - 2).Replace("''", "'")
                : decimal.Parse(literal, CultureInfo.InvariantCulture);

            return message =>
            {
                if (!message.Properties.TryGetValue(name, out var property) || property == null)
                {
                    return false;
                }
                int? order = Compare(property, value);
                if (order == null)
                {
                    return false;
                }
                switch (op)
                {
                    case "=": return order == 0;
                    case "!=":
                    case "<>": return order != 0;
                    case "<": return order < 0;
                    case "<=": return order <= 0;
                    case ">": return order > 0;
                    default: return order >= 0;
                }
            };
        }

        /// <summary>
        /// Numbers compare by value, strings ordinally; a number against a string does not compare.
        /// </summary>
        private static int? Compare(object property, object value)
        {
            if (value is decimal number)
            {
                switch (property)
                {
                    case sbyte _: case byte _: case short _: case ushort _: case int _: case uint _:
                    case long _: case ulong _: case float _: case double _: case decimal _:
                        return Convert.ToDecimal(property, CultureInfo.InvariantCulture).CompareTo(number);
                    default:
                        return null;
                }
            }
            return property is string text ? string.CompareOrdinal(text, (string)value) : (int?)null;
        }
    }
}
