using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Wiper
{
    /// <summary>
    /// The main window, built in code: one grid row per physical disk, the wipe patterns beside it
    /// and a status line that summarises the Operation column.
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
        internal readonly ListBox Patterns = new ListBox { Dock = DockStyle.Fill, Font = new Font(FontFamily.GenericMonospace, 9) };
        internal readonly TextBox PatternBox = new TextBox { Dock = DockStyle.Bottom };
        internal readonly Label PatternMessage = new Label { Dock = DockStyle.Bottom, Height = 36, ForeColor = Color.DarkRed };

        public MainForm()
        {
            Text = "Wiper";
            Width = 1400;
            Height = 480;

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            buttons.Controls.Add(Button("Refresh", (s, e) => RefreshDisks()));
            buttons.Controls.Add(Button("SMART", OnSmart));
            buttons.Controls.Add(Button("Wipe", OnWipe));

            var patternButtons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true };
            patternButtons.Controls.Add(Button("Add", (s, e) => AddPattern()));
            patternButtons.Controls.Add(Button("Change", (s, e) => ChangePattern()));
            patternButtons.Controls.Add(Button("Remove", (s, e) => RemovePattern()));
            var patternPanel = new Panel { Dock = DockStyle.Right, Width = 260 };
            patternPanel.Controls.Add(Patterns);
            patternPanel.Controls.Add(new Label { Text = "Patterns (hex), one pass each", Dock = DockStyle.Top });
            patternPanel.Controls.Add(PatternBox);
            patternPanel.Controls.Add(patternButtons);
            patternPanel.Controls.Add(PatternMessage);

            var statusStrip = new StatusStrip();
            statusStrip.Items.Add(Status);

            Controls.Add(grid);
            Controls.Add(patternPanel);
            Controls.Add(buttons);
            Controls.Add(statusStrip);

            grid.DataSource = Rows;
            Rows.ListChanged += (s, e) => Status.Text = grid.GetColumnSummary("Operation");
            bsmarkers.loadMarkers();
            ShowPatterns();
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
            Rows.Clear();
            foreach (var disk in Disks) Rows.Add(disk.Row);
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

        private void OnWipe(object sender, EventArgs e)
        {
            var disks = SelectedDisks().ToList();
            if (disks.Count == 0 || MessageBox.Show(this, "Wipe " + string.Join(", ", disks.Select(d => d.Row.Model)) +
                "? All data on it is lost.", "Wipe", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            foreach (var disk in disks) Wipe(disk);
        }

        /// <summary>
        /// Wipes the disk in the background with the patterns (none: one pass of zeros). The row
        /// changes only on the UI thread: throttled progress while it runs, then the final state,
        /// after which late ticks are dropped. The returned task ends when the final state is
        /// posted.
        /// </summary>
        internal Task Wipe(PhysicalDisk disk)
        {
            var row = disk.Row;
            var patterns = bsmarkers.bsmarkerslist.Count > 0 ? bsmarkers.bsmarkerslist.ToList() : new List<byte[]> { new byte[1] };
            var clock = Stopwatch.StartNew();
            bool finished = false;

            void Show((int Pass, long Written, long Length, int BadWrites) p)
            {
                long done = (p.Pass - 1) * p.Length + p.Written;
                row.Pass = p.Pass;
                row.CurrentLBA = (p.Written / 512).ToString();
                row.Speed = $"{done / 1048576.0 / Math.Max(clock.Elapsed.TotalSeconds, 0.001):0.0} MB/s";
                row.TimeElapsed = clock.Elapsed.ToString(@"hh\:mm\:ss");
                row.Percent = (p.Length == 0 ? 100 : done * 100 / (patterns.Count * p.Length)).ToString();
                row.BadSectors = p.BadWrites;
            }

            var progress = new ThrottledProgress<(int Pass, long Written, long Length, int BadWrites)>(
                p => BeginInvoke(new Action(() => { if (!finished) Show(p); })));
            row.Operation = "Wiping";
            row.Pass = 0;
            row.Percent = "0";
            row.BadSectors = 0;
            return Task.Run(() => disk.Wipe(patterns, progress)).ContinueWith(t =>
            {
                progress.Dispose();
                BeginInvoke(new Action(() =>
                {
                    finished = true;
                    if (t.IsFaulted)
                    {
                        row.Operation = "Failed";
                        row.Message = t.Exception.InnerException.Message;
                        return;
                    }
                    Show(t.Result);
                    row.Operation = "Done";
                }));
            });
        }

        private void ShowPatterns()
        {
            Patterns.Items.Clear();
            foreach (var pattern in bsmarkers.bsmarkerslist) Patterns.Items.Add(BitConverter.ToString(pattern).Replace("-", " "));
        }

        /// <summary>
        /// The typed pattern, or null with a message when it is empty, has an odd digit count or a
        /// non-hex digit.
        /// </summary>
        private byte[] ParsePattern()
        {
            byte[] pattern = null;
            try { pattern = converters.HexStringToByteArray(PatternBox.Text); }
            catch (FormatException) { /* a non-hex digit */ }
            bool ok = pattern != null && pattern.Length > 0;
            PatternMessage.Text = ok ? "" : "Type hex digits, two for each byte, e.g. DE AD BE EF.";
            return ok ? pattern : null;
        }

        internal void AddPattern()
        {
            var pattern = ParsePattern();
            if (pattern == null) return;
            bsmarkers.addMarker(pattern);
            ShowPatterns();
        }

        internal void ChangePattern()
        {
            if (Patterns.SelectedIndex < 0) return;
            var pattern = ParsePattern();
            if (pattern == null) return;
            bsmarkers.updateMarker(Patterns.SelectedIndex, pattern);
            ShowPatterns();
        }

        internal void RemovePattern()
        {
            if (Patterns.SelectedIndex < 0) return;
            bsmarkers.removeMarker(Patterns.SelectedIndex);
            ShowPatterns();
        }

        private static Button Button(string text, EventHandler onClick)
        {
            var button = new Button { Text = text, AutoSize = true };
            button.Click += onClick;
            return button;
        }
    }
}
