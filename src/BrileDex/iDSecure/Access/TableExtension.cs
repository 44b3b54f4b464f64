/*
 * Moves the named DataTable columns to positions 0, 1, 2 in the given order, and the remaining
 * columns follow them.
 */
using System;
using System.Data;

namespace BrileDex.iDSecure.Access
{
    public static class DataTableExtension
    {
        public static void SetTableOrder(this DataTable table, params String[] columns)
        {
            int columnIndex = 0;
            foreach (var columnName in columns)
            {
                table.Columns[columnName].SetOrdinal(columnIndex);
                columnIndex++;
            }
        }
    }
}
