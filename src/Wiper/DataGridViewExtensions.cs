using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Wiper
{
    public static class DataGridViewExtensions
    {
        /// <summary>
        /// Counts every data row in the total, plus one "value: count" entry per distinct cell
        /// text, e.g. "Total: 3, A: 2, B: 1".
        /// </summary>
        public static string GetColumnSummary(this DataGridView dgv, string columnName)
        {
            if (!dgv.Columns.Contains(columnName))
                return "Column not found";

            var summary = new Dictionary<string, int>();
            int total = 0;

            foreach (DataGridViewRow row in dgv.Rows)
            {
                // The new-row placeholder at the bottom of the grid is not a data row.
                if (!row.IsNewRow)
                {
                    total++;

                    var value = row.Cells[columnName].Value;
                    // Null cells still count toward the total but toward no value, so the
                    // per-value counts can add up to less than the total.
                    if (value != null)
                    {
                        string valStr = value.ToString();
                        if (!summary.ContainsKey(valStr)) summary[valStr] = 0;
                        summary[valStr]++;
                    }
                }
            }

            var parts = new List<string> { $"Total: {total}" };
            foreach (var kvp in summary)
                parts.Add($"{kvp.Key}: {kvp.Value}");

            return string.Join(", ", parts);
        }
    }

}
