namespace DataStructure.Conversion
{
    /// <summary>
    /// フィールド値から表示用の値を作成するデリゲートの型
    /// </summary>
    /// <param name="value">フィールド値</param>
    /// <returns>表示用の値</returns>
    public delegate object ConverterFunc(object value);
}
