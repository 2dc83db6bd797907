using DataStructure.Impl.Simple;

namespace DataStructure.Impl.Normal
{
    /// <summary>
    /// The factory DbFactoryCreator finds for Algorism.Normal by its name; it builds the same
    /// database as SimpleFactory.
    /// </summary>
    internal class NormalFactory : SimpleFactory
    {
    }
}
