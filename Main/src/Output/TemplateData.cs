/*
 * Defines TemplateDataId, an integer-backed identifier for a stored template, with value equality.
 * Zero counts as empty or uninitialised, and -1 marks an unregistered template. Its CannotAccess
 * property throws on any read or write, so code that walks all public properties, such as a
 * serializer, fails immediately. TemplateInfoContent carries only a macro flag.
 */
using System;
using Aspose.Cells;
using DataStructure.Keys;
using Main.Output.Mapping;
using Main.Output.NewTemplate;
using UiSupporting;
using UtilitiesLib.Basic;

namespace Main.Output
{
    public struct TemplateDataId : IIntId
    {
        public int Value { get; private set; }

        private const string TextPrefix = "Ot";

        /// <summary>
        /// -1 is kept apart from 0, so only UninitializedId and default(TemplateDataId) report
        /// IsEmpty.
        /// </summary>
        public static readonly TemplateDataId UnregisteredId = new TemplateDataId() { Value = -1 };
        public static readonly TemplateDataId UninitializedId = new TemplateDataId() { Value = 0 };

        /// <summary>
        /// For example, an id of 12 gives "Ot.12", and ToString wraps it as "&lt;Ot.12&gt;".
        /// </summary>
        internal string Text => $"{TextPrefix}.{Value}";

        private const string CannotAccessMsg = "アクセス不可。TemplateDataId をシリアライズしようとした疑いあり。";

        public TemplateDataId(int id)
        {
            // Assigning default first fully initialises the struct, which the compiler requires
            // before the auto-property setter may be called in a struct constructor.
            this = default(TemplateDataId);

            Value = id;
        }

        /// <summary>デフォルト値かどうか。</summary>
        public bool IsEmpty => Value == 0;

        public static bool operator ==(TemplateDataId a, TemplateDataId b)
        {
            return a.Value == b.Value;
        }

        public static bool operator !=(TemplateDataId a, TemplateDataId b)
        {
            return !(a.Value == b.Value);
        }

        public bool Equals(TemplateDataId other)
        {
            return Value == other.Value;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            // The exact-type check makes a boxed int or any other type unequal, even with the same
            // number.
            if (obj.GetType() != GetType()) return false;
            return Equals((TemplateDataId) obj);
        }

        public override int GetHashCode()
        {
            return Value;
        }

        public override string ToString()
        {
            return "<" + Text + ">";
        }

        #region シリアライズ

        /// <summary>
        /// Both accessors throw InvalidOperationException, so this property can never be read or
        /// set without an exception.
        /// </summary>
        public bool CannotAccess
        {
            get => throw new InvalidOperationException(CannotAccessMsg);
            set => throw new InvalidOperationException(CannotAccessMsg);
        }
        #endregion シリアライズ
    }

    public class TemplateInfoContent
    {
        public bool ContainsMacro { get; set; }
    }
}
