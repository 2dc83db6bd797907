/*
 * Output template kinds: form or label.
 */
using CommonData;

namespace Main.Output
{
    public enum MappingType
    {
        [Name("帳票")]
        Form,
        [Name("ラベル")]
        Label,
    }
}
