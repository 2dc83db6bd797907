/*
 * Collects, as ORed flags, the expression kinds of an expression and the calculation fields it
 * refers to. It then asks the database's calculation status manager for the value status or error
 * value that match that combined kind.
 */
using CommonData;

namespace DataStructure.Calculation
{
    public class ExpressionInfo
    {
        private readonly CalculationStatusManager _calculationStatusManager;

        public ExpressionKind Kind { get; private set; }

        public CalculationStatusManager CalculationStatusManager => GetCalculationStatusManager();

        public ExpressionInfo(IDatabase db)
        {
            // With no database the manager stays null.
            if (db != null)
            {
                _calculationStatusManager = db.GetImplDatabase().Common.CalculationStatusManager;
            }
        }

        private CalculationStatusManager GetCalculationStatusManager()
        {
            return _calculationStatusManager;
        }

        public void SetKind(ExpressionKind kind)
        {
            // Kinds only accumulate; nothing here clears them.
            Kind |= kind;
        }

        public void SetKind(IField field)
        {
            // Only calculation fields contribute; a null field or any other data type leaves Kind
            // unchanged.
            if (field == null || field.DataType != DataType.Calculation)
            {
                return;
            }
            var kind = field.GetImplField().CalculationProperty.ExpressionKind;
            SetKind(kind);
        }

        public CalculatedValueStatus GetValueStatus()
        {
            return CalculationStatusManager.GetValueStatus(Kind);
        }

        public CalculatedCellValue GetErrorValue()
        {
            return CalculationStatusManager.GetErrorValue(Kind);
        }
    }
}
