/*
 * Cursor-style access to a table being read in: set CurrentRow and CurrentColumn, then read that
 * cell as a string, a double for a given field or a date; SetupField prepares a field and Close
 * ends use.
 */
using System;
using CommonData;
using DataStructure;
using UiSupporting;

namespace Main.FileExchange.TableMaking
{
    public interface IExchangeTable
    {
        int ColumnCount { get; }
        int RowCount { get; }

        int CurrentColumn { get; set; }
        int CurrentRow { get; set; }

        void SetupField(IField field);

        string GetCellString();
        double? GetCellDouble(IField field);
        DateTime? GetCellDateTime();

        void Close();
    }
}
