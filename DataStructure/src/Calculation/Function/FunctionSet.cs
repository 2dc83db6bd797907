/*
 * Builds one shared registry of the built-in functions by reflection and routes the parsing of a
 * function call to the matching entry. The static constructor loads each function class in a fixed
 * order. Every public method with a FunctionAttribute becomes an entry keyed by its upper-cased
 * name, so a later class overwrites an earlier entry of the same name. ParseFunction looks up the
 * call's identifier without regard to case, checks the argument count against the attribute, then
 * invokes the method with the FunctionArgs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace DataStructure.Calculation.Function
{
    /// <summary>
    /// 標準関数のセットです。
    /// </summary>
    public class FunctionSet
    {
        private readonly Dictionary<string, FunctionInfo> _functionDic = new Dictionary<string, FunctionInfo>();

        private class FunctionInfo
        {
            private readonly MethodInfo _method;

            public FunctionAttribute FunctionAttribute { get; }

            public FunctionCategoryAttribute CategoryAttribute { get; } // nullable

            public FunctionUsageAttribute UsageAttribute { get; } // nullable

            public FunctionInfo(MethodInfo method, FunctionAttribute attribute, FunctionCategoryAttribute categoryAttribute, FunctionUsageAttribute usageAttribute)
            {
                _method = method;
                FunctionAttribute = attribute;
                CategoryAttribute = categoryAttribute;
                UsageAttribute = usageAttribute;
            }

            /// <summary>
            /// The method is invoked with a null target, so only static methods work, and any
            /// exception it throws reaches the caller wrapped in TargetInvocationException, as
            /// MethodInfo.Invoke does.
            /// </summary>
            public ParseResult ParseFunction(FunctionArgs args)
            {
                FunctionHelper.ParamCountCheck(args.Identifier, args.ParamResults.Length, FunctionAttribute);

                return _method.Invoke(null, new object[] { args }) as ParseResult;
            }
        }

        static FunctionSet()
        {
            var instance = new FunctionSet();
            instance.LoadFunctions<DateTimeFunctions>();
            instance.LoadFunctions<InfoFunctions>();
            instance.LoadFunctions<LogicalFunctions>();
            instance.LoadFunctions<SearchFunctions>();
            instance.LoadFunctions<MathFunctions>();
            instance.LoadFunctions<MathTriFunctions>();
            instance.LoadFunctions<StatisticsFunctions>();
            instance.LoadFunctions<StringFunctions>();
            Instance = instance;
        }

        private FunctionSet()
        {
        }

        public PublicFunctionInfo[] GetPublicFunctionInfos()
        {
            // Order follows the dictionary's enumeration; nothing is sorted.
            return _functionDic.Select(pair =>
            {
                var name = pair.Key;
                var info = pair.Value;
                return new PublicFunctionInfo(name, info.FunctionAttribute, info.CategoryAttribute, info.UsageAttribute);
            }).ToArray();
        }

        private void LoadFunctions<T>()
        {
            // GetMethods returns public methods only, inherited ones included, so a non-public
            // method is never registered.
            var methods = typeof(T).GetMethods();
            var table = _functionDic;
            foreach (var method in methods)
            {
                var attribute = method.GetCustomAttribute(typeof(FunctionAttribute)) as FunctionAttribute;
                if (attribute != null)
                {
                    var name = GetFunctionName(method.Name);
                    var categoryAttribute = GetCategoryAttribute(method);
                    var usageAttribute = method.GetCustomAttribute(typeof(FunctionUsageAttribute)) as FunctionUsageAttribute;
                    table[name] = new FunctionInfo(method, attribute, categoryAttribute, usageAttribute);
                }
            }
        }

        /// <summary>
        /// Example: a method named Foo_Bar becomes FOO.BAR. ParseFunction upper-cases the call's
        /// identifier before lookup to match these keys.
        /// </summary>
        private static string GetFunctionName(string methodName) => methodName.ToUpper().Replace('_', '.');

        private static FunctionCategoryAttribute GetCategoryAttribute(MethodInfo method)
        {
            // A category on the method wins over the one on its declaring class; when both are
            // absent, the result is null.
            if (method.GetCustomAttribute(typeof(FunctionCategoryAttribute)) is FunctionCategoryAttribute methodCategoryAttribute)
            {
                return methodCategoryAttribute;
            }

            return method.DeclaringType.GetCustomAttribute(typeof(FunctionCategoryAttribute)) as FunctionCategoryAttribute;
        }

        internal ParseResult ParseFunction(FunctionArgs functionArgs)
        {
            var name = functionArgs.Identifier;
            var upperName = name.ToUpper();
            if (!_functionDic.TryGetValue(upperName, out var info))
            {
                throw ParserHelper.SyntaxParseError($"関数 {name} が見つかりません。", null);
            }

            return info.ParseFunction(functionArgs);
        }

        public static FunctionSet Instance { get; }
    }
}
