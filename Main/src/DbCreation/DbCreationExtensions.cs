using CommonData;

namespace Main.DbCreation
{
    /// <summary>
    /// Display names come from the Name attribute on each enum member.
    /// </summary>
    public static class DbCreationExtensions
    {
        /// <summary>
        /// 名称を取得します。
        /// </summary>
        /// <param name="creationTable"></param>
        /// <returns></returns>
        public static string Name(this CreationTable creationTable) => NameAttribute.GetName(creationTable);

        /// <summary>
        /// 名称を取得します。
        /// </summary>
        /// <param name="creationValueList"></param>
        /// <returns></returns>
        public static string Name(this CreationValueList creationValueList) => NameAttribute.GetName(creationValueList);
    }
}
