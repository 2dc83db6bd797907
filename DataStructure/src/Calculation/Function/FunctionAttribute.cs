/*
 * Declares the attributes placed on function methods: parameter count or range, with −1 as unset,
 * and category.
 */
using System;

namespace DataStructure.Calculation.Function
{
    internal class FunctionAttribute : Attribute
    {
        /// <summary>
        /// HasParam is false only for ParamCount 0; the default −1 counts as true.
        /// </summary>
        public bool HasParam => ParamCount != 0;
        public int ParamCount { get; set; } = -1;
        public int ParamMin { get; set; } = -1;
        public int ParamMax { get; set; } = -1;
    }

    internal class FunctionCategoryAttribute : Attribute
    {
        public FunctionCategory Category { get; }

        public FunctionCategoryAttribute(FunctionCategory category)
        {
            this.Category = category;
        }
    }
}
