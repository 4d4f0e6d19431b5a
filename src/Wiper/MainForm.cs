using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;

namespace Wiper
{
    /// <summary>
    /// The main window, built in code: one grid row per physical disk and a status line that
    /// summarises the Operation column.
    /// </summary>
    internal sealed class MainForm : Form
    {
        internal readonly BindingList<WipeRow> Rows = new BindingList<WipeRow>();
        internal readonly List<PhysicalDisk> Disks = new List<PhysicalDisk>();
        private readonly DataGridView grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect
        };
        internal readonly ToolStripStatusLabel Status = new ToolStripStatusLabel();

        public MainForm()
        {
            Text = "Wiper";
            Width = 1250;
            Height = 480;

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            buttons.Controls.Add(Button("Refresh", (s, e) => RefreshDisks()));
            buttons.Controls.Add(Button("SMART", OnSmart));

            var statusStrip = new StatusStrip();
            statusStrip.Items.Add(Status);

            Controls.Add(grid);
            Controls.Add(buttons);
            Controls.Add(statusStrip);

            grid.DataSource = Rows;
            Rows.ListChanged += (s, e) => Status.Text = grid.GetColumnSummary("Operation");
            RefreshDisks();
            Shown += (s, e) => grid.AutoResizeColumns(DataGridViewAutoSizeColumnsMode.AllCells);
        }

        /// <summary>
        /// Lists the disks anew, one row each.
        /// </summary>
        internal void RefreshDisks()
        {
            foreach (var row in Rows) row.Dispose();
            Disks.Clear();
            Disks.AddRange(WmiDiskEnumerator.GetPhysicalDriveNumbers().Select(PhysicalDisk.Read));
            Rows.RaiseListChangedEvents = false;
            Rows.Clear();
            foreach (var disk in Disks) Rows.Add(disk.Row);
            Rows.RaiseListChangedEvents = true;
            Rows.ResetBindings();
            if (IsHandleCreated) grid.AutoResizeColumns(DataGridViewAutoSizeColumnsMode.AllCells);
        }

        private IEnumerable<PhysicalDisk> SelectedDisks()
        {
            return grid.SelectedRows.Cast<DataGridViewRow>().Select(r => Disks.First(d => d.Row == r.DataBoundItem));
        }

        /// <summary>
        /// Shows the selected disk's SMART report in a small window: the summary and the attributes.
        /// </summary>
        private void OnSmart(object sender, EventArgs e)
        {
            var disk = SelectedDisks().FirstOrDefault();
            if (disk == null) return;
            SmartReport report;
            try { report = disk.ReadSmart(); }
            catch (Win32Exception ex) { MessageBox.Show(this, ex.Message, "SMART"); return; }
            if (report == null)
            {
                MessageBox.Show(this, $"{disk.Row.Model} gives no SMART data.", "SMART");
                return;
            }

            var window = new Form { Text = "SMART: " + disk.Row.Model, Width = 720, Height = 560 };
            var attributes = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                DataSource = report.Attributes.ToList()
            };
            window.Controls.Add(attributes);
            window.Controls.Add(new TextBox
            {
                Dock = DockStyle.Top,
                Multiline = true,
                ReadOnly = true,
                Height = 160,
                Text = report.Summary
            });
            window.Shown += (s, a) => attributes.AutoResizeColumns(DataGridViewAutoSizeColumnsMode.AllCells);
            window.Show(this);
        }

        private static Button Button(string text, EventHandler onClick)
        {
            var button = new Button { Text = text, AutoSize = true };
            button.Click += onClick;
            return button;
        }
    }
}
