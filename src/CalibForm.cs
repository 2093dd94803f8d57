/*
 * Edits the six zero and full-scale correction pairs held in holding registers 35 to 46, with one
 * grid row per channel. Opening the window fills the rows and at once reads all twelve registers
 * through the owner form's CalibRead. Writes, including the 808 unlock at address 0, go through
 * the owner's CalibWriteReg one register at a time. Zero values are shown and entered as signed
 * 16-bit numbers, full-scale values as unsigned ones. Every handler derives both addresses from
 * the grid row index, which equals the channel index, and the status label reports the last
 * action's outcome.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace WelvoNex
{
    /// <summary>
    /// 调试标定页：6 通道零点/满度修正（03 区地址 35~46）。
    /// </summary>
    internal class CalibForm : Form
    {
        /// <summary>
        /// Channel i keeps its zero correction at BASE_ADDR + 2i and its full-scale correction at
        /// the next address, so the six channels span 35 to 46. For example, channel index 4
        /// (current) uses 43 and 44.
        /// </summary>
        private const int BASE_ADDR = 35;
        private const int CH_COUNT = 6;

        private static readonly Color C_BRAND = Color.FromArgb(0x10, 0x66, 0x3A);
        private static readonly Color C_GREEN = Color.FromArgb(0x3E, 0x84, 0x42);
        private static readonly Color C_RED = Color.FromArgb(0xC6, 0x28, 0x28);
        private static readonly Color C_BG = Color.FromArgb(0xF3, 0xF7, 0xF1);
        private static readonly Color C_SEL = Color.FromArgb(0xDE, 0xEE, 0xD8);

        /// <summary>
        /// Indexed by channel. The order must match the register pairs, because grid row i,
        /// Names[i] and address 35 + 2i all describe the same channel.
        /// </summary>
        private static readonly string[] Names = new string[]
        {
            "通道1（T1 加热温度）",
            "通道2（T2 参考温度）",
            "通道3（T3 温差正）",
            "通道4（T4 温差负）",
            "电流（4~20mA）",
            "电压（电源）"
        };

        /// <summary>
        /// Owner form through which every register read and write goes; this form never opens the
        /// serial port itself.
        /// </summary>
        private readonly MainForm owner;
        private DataGridView gridC;
        private Label statusLbl;

        /// <summary>
        /// The owner's Icon is read, so owner must not be null. LoadInitial runs last because it
        /// needs the grid that BuildUi creates, and it starts a device read before the form is
        /// shown.
        /// </summary>
        public CalibForm(MainForm owner)
        {
            this.owner = owner;
            Text = "调试标定 — 茎流传感器 零点/满度修正（03区地址 35~46）";
            ClientSize = new Size(820, 520);
            StartPosition = FormStartPosition.CenterParent;
            BackColor = C_BG;
            Font = new Font("Microsoft YaHei", 9f);
            Icon = owner.Icon;
            BuildUi();
            LoadInitial();
        }

        private void BuildUi()
        {
            var brand = new Panel { Dock = DockStyle.Top, Height = 42, BackColor = C_BRAND };
            var brandLbl = new Label
            {
                Text = "零点修正=有符号整数（如 -1、-9）；满度修正=寄存器整数（如 6192、2843）。修改“新值”后点写入。",
                ForeColor = Color.White, BackColor = C_BRAND,
                Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(12, 0, 0, 0), Font = new Font("Microsoft YaHei", 9f)
            };
            brand.Controls.Add(brandLbl);
            Controls.Add(brand);

            var status = new Panel { Dock = DockStyle.Bottom, Height = 30, BackColor = C_BG };
            statusLbl = new Label
            {
                Text = "打开窗口自动读取；先连接设备再打开本页。",
                ForeColor = Color.FromArgb(0x33, 0x66, 0x33), BackColor = C_BG,
                Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(12, 0, 0, 0)
            };
            status.Controls.Add(statusLbl);
            Controls.Add(status);

            // 按钮行在状态栏上方
            var barB = new Panel { Dock = DockStyle.Bottom, Height = 42, BackColor = C_BG };
            barB.Controls.Add(MakeBtn("读取全部", 12, 250, false, (s, e) => ReadAll()));
            barB.Controls.Add(MakeBtn("写入选中行", 274, 130, true, (s, e) => WriteSelected()));
            barB.Controls.Add(MakeBtn("全部写入", 416, 130, true, (s, e) => WriteAll()));
            var unlockBtn = new Button
            {
                Text = "解锁(参考参数写808)", Left = 558, Top = 8, Width = 180, Height = 27,
                FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(0xE6, 0x8C, 0x28),
                ForeColor = Color.White, Font = new Font("Microsoft YaHei", 9f, FontStyle.Bold)
            };
            unlockBtn.FlatAppearance.BorderSize = 1;
            unlockBtn.Click += (s, e) => Unlock();
            barB.Controls.Add(unlockBtn);
            Controls.Add(barB);

            // Only the two new-value columns stay editable. The others are set read-only below so
            // addresses and read-back values cannot be changed by hand.
            gridC = new DataGridView
            {
                Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
                RowHeadersVisible = false, BackgroundColor = Color.White, BorderStyle = BorderStyle.None,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                Font = new Font("Microsoft YaHei", 9f), EditMode = DataGridViewEditMode.EditOnKeystrokeOrF2
            };
            gridC.DefaultCellStyle.SelectionBackColor = C_SEL;
            gridC.DefaultCellStyle.SelectionForeColor = Color.Black;

            // Handlers address columns by position: 2 and 3 are the current and new zero values, 5
            // and 6 the full-scale ones. Reordering these Add calls would break ReadAll and both
            // write handlers.
            gridC.Columns.Add("ch", "通道");
            gridC.Columns.Add("za", "零点地址");
            gridC.Columns.Add("zv", "零点(当前)");
            gridC.Columns.Add("znew", "零点(新值)");
            gridC.Columns.Add("fa", "满度地址");
            gridC.Columns.Add("fv", "满度(当前)");
            gridC.Columns.Add("fnew", "满度(新值)");
            gridC.Columns["ch"].Width = 170; gridC.Columns["za"].Width = 90;
            gridC.Columns["zv"].Width = 100; gridC.Columns["znew"].Width = 90;
            gridC.Columns["fa"].Width = 90; gridC.Columns["fv"].Width = 100; gridC.Columns["fnew"].Width = 90;
            gridC.Columns["ch"].ReadOnly = true; gridC.Columns["za"].ReadOnly = true;
            gridC.Columns["zv"].ReadOnly = true; gridC.Columns["fa"].ReadOnly = true;
            gridC.Columns["fv"].ReadOnly = true;
            // A header click must not sort the rows, since every handler takes the row index as
            // the channel index.
            foreach (DataGridViewColumn c in gridC.Columns) c.SortMode = DataGridViewColumnSortMode.NotSortable;

            gridC.DefaultCellStyle.BackColor = Color.White;
            gridC.Columns["ch"].DefaultCellStyle.Font = new Font("Microsoft YaHei", 9f, FontStyle.Bold);
            gridC.Columns["ch"].DefaultCellStyle.ForeColor = Color.FromArgb(0x33, 0x66, 0x33);
            Controls.Add(gridC);
            // BringToFront moves the grid to the front of the z-order, so it is docked after the
            // top and bottom panels and fills only the space they leave.
            gridC.BringToFront();
        }

        /// <summary>
        /// Primary buttons are green with bold white text; the others are white with dark text.
        /// Every button sits at top 8 with height 27 so the row lines up with the unlock button.
        /// </summary>
        private Button MakeBtn(string text, int x, int w, bool primary, EventHandler click)
        {
            var b = new Button
            {
                Text = text, Left = x, Top = 8, Width = w, Height = 27,
                FlatStyle = FlatStyle.Flat,
                BackColor = primary ? C_GREEN : Color.White,
                ForeColor = primary ? Color.White : Color.FromArgb(0x28, 0x28, 0x28),
                Font = new Font("Microsoft YaHei", 9f, primary ? FontStyle.Bold : FontStyle.Regular)
            };
            b.FlatAppearance.BorderSize = 1;
            b.Click += click;
            return b;
        }

        /// <summary>
        /// Adds exactly CH_COUNT rows in channel order, with '-' placeholders and empty new values,
        /// then reads from the device. The write handlers rely on these rows never being added to,
        /// removed or sorted, which the grid settings also prevent.
        /// </summary>
        private void LoadInitial()
        {
            for (int i = 0; i < CH_COUNT; i++)
            {
                int za = BASE_ADDR + i * 2;
                int fa = za + 1;
                gridC.Rows.Add(new object[] {
                    Names[i], za.ToString(), "-", "", fa.ToString(), "-", ""
                });
            }
            ReadAll();
        }

        private void ReadAll()
        {
            statusLbl.ForeColor = Color.FromArgb(0x66, 0x66, 0x66);
            statusLbl.Text = "读取中…";
            // Processes pending window messages so the reading text is painted before the call to
            // the owner returns.
            Application.DoEvents();
            string err;
            // A null list means failure and leaves the shown values untouched. A list shorter than
            // twelve fills the rows it covers and writes '-' for every register it lacks.
            var all = owner.CalibRead(BASE_ADDR, CH_COUNT * 2, out err);
            if (all == null)
            {
                statusLbl.ForeColor = C_RED; statusLbl.Text = "读取失败：" + err;
                return;
            }
            for (int i = 0; i < CH_COUNT; i++)
            {
                int zi = i * 2, fi = i * 2 + 1;
                string zv = "-", fv = "-";
                // Zero corrections are reinterpreted as signed 16-bit, so a register value of
                // 65535 shows as -1 and 65527 as -9. Full-scale values are shown as read.
                if (zi < all.Count) zv = ((short)all[zi]).ToString();
                if (fi < all.Count) fv = all[fi].ToString();
                gridC.Rows[i].Cells[2].Value = zv;
                gridC.Rows[i].Cells[5].Value = fv;
            }
            statusLbl.ForeColor = Color.FromArgb(0x33, 0x66, 0x33);
            // The count is capped at twelve, so a longer reply still reports twelve registers.
            statusLbl.Text = "读取成功：" + Math.Min(all.Count, CH_COUNT * 2)
                             + " 个寄存器（地址 " + BASE_ADDR + "~" + (BASE_ADDR + CH_COUNT * 2 - 1) + "）";
        }

        /// <summary>
        /// Writes 808 to holding register 0, which the reference text describes as unlocking
        /// calibration. Nothing here tracks the unlocked state, so writes are attempted whether or
        /// not this has run.
        /// </summary>
        private void Unlock()
        {
            string err;
            if (!owner.CalibWriteReg(0, 808, out err))
            { statusLbl.ForeColor = C_RED; statusLbl.Text = "解锁失败：" + err; return; }
            statusLbl.ForeColor = Color.FromArgb(0x33, 0x66, 0x33);
            statusLbl.Text = "已解锁（03区地址0 写入 808）";
        }

        private void WriteSelected()
        {
            // CurrentRow is the row holding the focused cell. Its index is the channel index
            // because rows are added in channel order and never removed or sorted.
            if (gridC.CurrentRow == null) { statusLbl.Text = "请先选中一行"; return; }
            var r = gridC.CurrentRow;
            int ch = r.Index;
            int za = BASE_ADDR + ch * 2, fa = za + 1;
            bool did = false;

            // An empty new-value cell means the register is left alone; a null cell value counts
            // as empty.
            string znew = (r.Cells[3].Value ?? "").ToString().Trim();
            if (znew.Length > 0)
            {
                short z;
                // short.TryParse enforces the -32768..32767 range. The cast to ushort then sends
                // the two's-complement pattern, so -9 is written as 65527.
                if (!short.TryParse(znew, out z))
                { statusLbl.ForeColor = C_RED; statusLbl.Text = "零点新值无效（有符号 16 位整数，如 -1、-9）"; return; }
                string err;
                if (!owner.CalibWriteReg(za, (ushort)z, out err))
                { statusLbl.ForeColor = C_RED; statusLbl.Text = "零点写入失败：" + err; return; }
                // On success the current cell shows the value written, not a fresh read from the
                // device. The new-value cell is cleared so a second click does not write it again.
                r.Cells[2].Value = z.ToString();
                r.Cells[3].Value = "";
                did = true;
            }

            // The full-scale step runs only after the zero step succeeded or was skipped, since
            // any zero failure returns first. A full-scale failure leaves an already written zero
            // in place.
            string fnew = (r.Cells[6].Value ?? "").ToString().Trim();
            if (fnew.Length > 0)
            {
                int f;
                // Full-scale values are unsigned 16-bit, so non-integers and anything outside
                // 0..65535 are rejected before writing.
                if (!int.TryParse(fnew, out f) || f < 0 || f > 65535)
                { statusLbl.ForeColor = C_RED; statusLbl.Text = "满度新值无效（0~65535，如 6192、2843）"; return; }
                string err;
                if (!owner.CalibWriteReg(fa, f, out err))
                { statusLbl.ForeColor = C_RED; statusLbl.Text = "满度写入失败：" + err; return; }
                r.Cells[5].Value = f.ToString();
                r.Cells[6].Value = "";
                did = true;
            }

            // did stays false only when both new-value cells were empty.
            if (did)
            {
                statusLbl.ForeColor = Color.FromArgb(0x33, 0x66, 0x33);
                statusLbl.Text = "写入成功（" + Names[ch] + "）";
            }
            else
            {
                statusLbl.ForeColor = Color.FromArgb(0x78, 0x78, 0x78);
                statusLbl.Text = "该行没有填写新值";
            }
        }

        /// <summary>
        /// Walks every row with the same parsing and write rules as WriteSelected but keeps going
        /// after errors. It counts successful register writes and keeps only the last error message
        /// for the status line.
        /// </summary>
        private void WriteAll()
        {
            int cnt = 0;
            string lastErr = null;
            for (int ch = 0; ch < CH_COUNT; ch++)
            {
                var r = gridC.Rows[ch];
                int za = BASE_ADDR + ch * 2, fa = za + 1;
                string znew = (r.Cells[3].Value ?? "").ToString().Trim();
                string fnew = (r.Cells[6].Value ?? "").ToString().Trim();
                if (znew.Length > 0)
                {
                    short z;
                    // An invalid or failed zero value skips to the next channel. That channel's
                    // full-scale new value is then neither checked nor written in this pass and
                    // stays in its cell.
                    if (!short.TryParse(znew, out z)) { lastErr = Names[ch] + " 零点新值无效"; continue; }
                    string err;
                    if (!owner.CalibWriteReg(za, (ushort)z, out err))
                    { lastErr = Names[ch] + " 零点：" + err; continue; }
                    r.Cells[2].Value = z.ToString();
                    r.Cells[3].Value = "";
                    cnt++;
                }
                if (fnew.Length > 0)
                {
                    int f;
                    if (!int.TryParse(fnew, out f) || f < 0 || f > 65535)
                    { lastErr = Names[ch] + " 满度新值无效"; continue; }
                    string err;
                    if (!owner.CalibWriteReg(fa, f, out err))
                    { lastErr = Names[ch] + " 满度：" + err; continue; }
                    r.Cells[5].Value = f.ToString();
                    r.Cells[6].Value = "";
                    cnt++;
                }
            }
            // Success is reported only when no row produced an error. Rows with no new values
            // count as neither success nor failure.
            if (lastErr == null)
            {
                statusLbl.ForeColor = Color.FromArgb(0x33, 0x66, 0x33);
                statusLbl.Text = "全部写入完成，共写 " + cnt + " 个寄存器";
            }
            else
            {
                statusLbl.ForeColor = C_RED;
                statusLbl.Text = "部分失败：" + lastErr + "（已成功 " + cnt + " 个）";
            }
        }
    }
}
