/*
 * Exposes a transaction and the table being added under it.
 */
using CommonData;
using DataStructure;
using UiSupporting;

namespace Main.DbCreation
{
    public interface ITransactionHolder
    {
        ITransaction Transaction { get; }
        ITable AddingTable { get; }
    }
}
