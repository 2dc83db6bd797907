/*
 * Key that identifies a cell by sheet, column and row. It uses value equality, so two separately
 * built instances with the same three numbers match as dictionary or set keys.
 */
using System;

namespace Main.Output.Mapping
{
/// <summary>
/// セーブ時等に、一時的に「シート/行/列」を保持するクラス
/// </summary>
public class CellPositionKey : IEquatable<CellPositionKey> {
    public int Sheet { get; }
    public int Column { get; }
    public int Row { get; }

    public CellPositionKey(int sheet, int column, int row) {
        Sheet = sheet;
        Column = column;
        Row = row;
    }

    public override int GetHashCode() {
        // Shifts column and row apart before combining all three with XOR; for example, sheet 1,
        // column 2, row 3 gives 1 ^ 16 ^ 393216 = 393233. Equal keys always get equal hashes
        // because only the compared fields are used.
        return Sheet ^ (Column << 3) ^ (Row << 17);
    }

    public override bool Equals(object obj) {
        var other = obj as CellPositionKey;
        return other != null && Equals(other);
    }

    public bool Equals(CellPositionKey other) {
        if (other == null) {
            return false;
        }
        if (ReferenceEquals(this, other)) {
            return true;
        }
        return Sheet == other.Sheet && Column == other.Column && Row == other.Row;
    }

    public override string ToString() {
        return new Tuple<int, int, int>(Sheet, Column, Row).ToString();
    }
}
}
