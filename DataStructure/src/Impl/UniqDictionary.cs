using System.Collections.Generic;

namespace DataStructure.Impl
{
    /// <summary>
    /// 一意制約のdictionary
    /// </summary>
    internal class UniqDictionary : Dictionary<object, RecordId>
    {
    }
}
