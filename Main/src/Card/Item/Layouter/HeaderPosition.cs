/*
 * Holds the start offset and the length of one header span.
 */
namespace Main.Card.Item.Layouter
{
    /// <summary>
    /// ヘッダー上の位置と長さを表します。
    /// </summary>
    internal class HeaderPosition
    {
        public double Offset { get; set; }
        public double Length { get; set; }
    }
}
