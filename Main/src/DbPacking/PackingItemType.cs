/*
 * Kinds of item handled in database packing, with None as the default value 0.
 */
using CommonData;
using DataStructure;
using Main.DbHistory;
using UiSupporting;

namespace Main.DbPacking
{
    internal enum PackingItemType
    {
        None,
        Table,
        Record,
        OutputTemplate,
        ValueList,
        RecordsPerPage,
        Zoom,
        CtiDeviceSetting,
    }
}
