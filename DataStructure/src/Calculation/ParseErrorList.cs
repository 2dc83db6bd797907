/*
 * ParseErrorList collects error type and message pairs while a formula is parsed, with shortcuts
 * for syntax and referenced-item errors. ParseErrorItem holds one such pair immutably.
 */
using Infragistics.Documents.Parsing;
using System;
using System.Collections.Generic;

namespace DataStructure.Calculation
{
    public class ParseErrorList : List<ParseErrorItem>
    {
        public void AddItem(CalculationException.ErrorType type, string message)
        {
            Add(new ParseErrorItem(type, message));
        }

        public void AddInvalidSyntax(string message)
        {
            AddItem(CalculationException.ErrorType.InvalidSyntax, message);
        }

        public void AddRefItemError(string message)
        {
            AddItem(CalculationException.ErrorType.RefItem, message);
        }
    }

    public class ParseErrorItem
    {
        public CalculationException.ErrorType Type { get; }

        public string Message { get; }

        public ParseErrorItem(CalculationException.ErrorType type, string message)
        {
            Type = type;
            Message = message;
        }

        /// <summary>
        /// For example, message "x" with type RefItem gives "x&lt;RefItem&gt;".
        /// </summary>
        public override string ToString()
        {
            return $"{Message}<{Type}>";
        }
    }
}
