/*
 * Hosts a Windows Forms Modbus RTU master. The UI thread checks the left-hand inputs and puts
 * CommCmd objects on a locked queue. One background thread, started by Connect, drains that queue,
 * runs the poll timer and does all serial traffic. Every exchange takes spLock, clears the input
 * buffer, writes a frame built by ModbusCore, gathers the reply with ReceiveFrame and passes it to
 * ModbusCore.ParseResponse. Parsed values go into currentValues or auxValues and are drawn by
 * UpdateGrid and UpdateGridAux, which hop onto the UI thread, as AppendLog does for the frame log.
 * CalibRead and CalibWriteReg give a modal dialog blocking access to the same port under the same
 * lock.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using System.IO.Ports;

namespace WelvoNex
{
    /// <summary>茎流传感器调试工具 — Modbus RTU 主机。</summary>
    internal class MainForm : Form
    {
        private const string BRAND = "北京示例科技";
        private const string APP_TITLE = "茎流传感器调试工具";
        private const string VERSION = "V1.0";

        /// <summary>
        /// Modbus function codes. ReceiveFrame uses the four write codes and the 1 to 4 read range
        /// to decide how long a reply is. The combos only offer 3, 4, 6 and 16.
        /// </summary>
        private const int FC_READ_COILS = 1;
        private const int FC_READ_DISCRETE = 2;
        private const int FC_READ_HOLDING = 3;
        private const int FC_READ_INPUT = 4;
        private const int FC_WRITE_COIL = 5;
        private const int FC_WRITE_REG = 6;
        private const int FC_WRITE_MULTI_COILS = 15;
        private const int FC_WRITE_MULTI_REGS = 16;

        // 通道表：下标 = 寄存器地址
        private static readonly string[] ChanNames = BuildChanNames();

        // 有符号显示的通道地址
        private static readonly HashSet<int> Signed04 = new HashSet<int> { 35, 36, 37, 41, 42 };

        // 03 保持寄存器 辅助读取：读 47 个寄存器(地址 0~46)，覆盖整张表
        private const int AUX_START = 0;
        /// <summary>
        /// Must stay equal to the length of AuxChanNames. AuxName returns empty for any index past
        /// that array, so a larger read without more names would hide the extra rows.
        /// </summary>
        private const int AUX_QTY = 47;
        private static readonly string[] AuxChanNames = BuildAuxNames();
        /// <summary>
        /// Holding-register addresses shown as signed 16-bit in the right grid even when the format
        /// is DEC. HEX format still takes precedence over this set.
        /// </summary>
        private static readonly HashSet<int> Signed03 = new HashSet<int> { 35, 37, 39, 41, 43, 45 };

        // ---------------- UI ----------------
        private ComboBox cmbPort, cmbBaud, cmbData, cmbParity, cmbStop;
        private ComboBox cmbFc, cmbFmt;
        private TextBox entSlave, entAddr, entQty, entInterval;
        private ComboBox cmbWfc;
        private TextBox entWAddr, entWVal;
        private Button btnConnect, btnRead, btnPoll, btnWrite;
        private Label statusLbl;
        private DataGridView grid;     // 左：04 输入寄存器（实时数据）
        private DataGridView gridAux;  // 右：03 保持寄存器（调试辅助）
        private RichTextBox logBox;

        /// <summary>
        /// Created anew on every Connect. It stays null until a port opens and is set back to null
        /// when opening fails. Every read and write on it happens under spLock.
        /// </summary>
        private SerialPort sp;
        private Thread commThread;
        /// <summary>
        /// Cleared by Disconnect and by FormClosing. CommLoop checks it on each pass and after
        /// every command, so once no exchange is running the thread leaves within one sleep of at
        /// most 150 ms.
        /// </summary>
        private volatile bool running;
        /// <summary>
        /// Set and cleared by HandleCmd on the communication thread, cleared when a poll read
        /// throws, and reset by Disconnect.
        /// TogglePoll reads it on the UI thread to choose between queuing a stop and queuing a
        /// start.
        /// </summary>
        private volatile bool pollOn;
        /// <summary>
        /// Serialises whole request/reply exchanges, so the calibration dialog and the
        /// communication thread never interleave bytes on the line. Monitor locks are re-entrant,
        /// which DoWrite relies on when it calls DoReadAux while holding this lock.
        /// </summary>
        private readonly object spLock = new object();

        // 命令队列（UI 线程入队，通信线程消费）
        private class CommCmd
        {
            /// <summary>
            /// Single and polled reads (0, 2) use Slave, Fc, Start and Qty; polling also uses
            /// Interval. A write (1) uses Slave, WFc, WAddr and WValues. A stop (3) uses no field.
            /// </summary>
            public int Type;        // 0=单次读 1=写 2=开始轮询 3=停止轮询
            public int Slave;
            public int Fc;
            public int Start;
            public int Qty;
            public int Interval;
            public int WAddr;
            public int WFc;
            public int[] WValues;
        }
        /// <summary>
        /// Filled by Enqueue on the UI thread and drained in FIFO order by CommLoop, with both
        /// sides taking queueLock. Disconnect does not empty it.
        /// </summary>
        private readonly Queue<CommCmd> cmdQueue = new Queue<CommCmd>();
        private readonly object queueLock = new object();

        /// <summary>
        /// Values from the last successful main read. currentStart below holds the address of the
        /// first one, so UpdateGrid maps index i to address currentStart + i.
        /// </summary>
        private List<int> currentValues = new List<int>();
        private bool currentIsCoil;
        private int currentStart;
        private int currentFc = FC_READ_INPUT;

        // 03 辅助读取结果
        private List<int> auxValues = new List<int>();
        /// <summary>
        /// Written by the checkbox handler on the UI thread and read by the communication thread
        /// before each holding-register read.
        /// </summary>
        private bool auxOn = true;                               // 是否随轮询同时读 03（可在界面关闭）

        public MainForm()
        {
            // Layout is designed at 96 DPI and scaled by Dpi mode, so the pixel sizes in BuildUi
            // are in 96-DPI units.
            AutoScaleDimensions = new SizeF(96, 96);
            AutoScaleMode = AutoScaleMode.Dpi;
            // BuildUi must run before RefreshPorts, because RefreshPorts fills cmbPort, which
            // BuildLeftPanel creates.
            BuildUi();
            RefreshPorts();
            // On close the flag is cleared and the port closed without waiting for the thread. The
            // thread is a background thread, so it does not keep the process running.
            FormClosing += (s, e) => { running = false; if (sp != null && sp.IsOpen) sp.Close(); };
        }

        // ------------------------------------------------------------------
        // UI
        // ------------------------------------------------------------------
        private void BuildUi()
        {
            Text = BRAND + " · " + APP_TITLE + " " + VERSION;
            ClientSize = new Size(1193, 770);

            // 自适应屏幕分辨率
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            // Scale factor of the screen, e.g. 1.5 at 144 DPI. On a 1920×1040 working area that
            // gives 1280×693 in 96-DPI units, so the client size becomes 1193×693 and the minimum
            // size 900×560.
            float dpiF;
            using (Graphics g = CreateGraphics()) dpiF = g.DpiX / 96f;
            int w = Math.Min(1193, (int)(wa.Width / dpiF));
            int h = Math.Min(770, (int)(wa.Height / dpiF));
            ClientSize = new Size(w, h);
            MinimumSize = new Size(Math.Min(900, w), Math.Min(560, h));
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.White;
            // Uses the icon of the running executable. The same Icon is handed to HelpForm later.
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);

            // 顶部深绿色品牌栏
            Panel header = new Panel { Dock = DockStyle.Top, Height = 48, BackColor = C_BRAND };
            Label brand = new Label { Text = BRAND, ForeColor = Color.White, BackColor = C_BRAND,
                Font = new Font("Microsoft YaHei", 13f, FontStyle.Bold), AutoSize = true, Location = new Point(16, 10) };
            Label sub = new Label { Text = APP_TITLE + "  " + VERSION, ForeColor = Color.FromArgb(200, 228, 192), BackColor = C_BRAND,
                Font = new Font("Microsoft YaHei", 10f), AutoSize = true, Location = new Point(16 + brand.PreferredWidth + 8, 13) };
            statusLbl = new Label { Text = "● 未连接", ForeColor = Color.FromArgb(255, 179, 179), BackColor = C_BRAND,
                Font = new Font("Microsoft YaHei", 10f, FontStyle.Bold), AutoSize = true,
                Anchor = AnchorStyles.Top | AnchorStyles.Right };
            header.Controls.Add(brand); header.Controls.Add(sub); header.Controls.Add(statusLbl);
            // Keeps the status label 16 px from the right edge of the header whenever the header
            // changes size.
            header.Resize += (a, b) => statusLbl.Location = new Point(header.Width - statusLbl.Width - 16, 12);
            Controls.Add(header);

            // 左侧操作面板
            Panel left = new Panel { Dock = DockStyle.Left, Width = 305, BackColor = Color.FromArgb(243, 247, 241) };
            BuildLeftPanel(left);
            Controls.Add(left);

            // 底部日志
            Panel bottom = new Panel { Dock = DockStyle.Bottom, Height = 110, BackColor = Color.White };
            logBox = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true,
                BackColor = Color.FromArgb(251, 252, 253), BorderStyle = BorderStyle.None,
                Font = new Font("Consolas", 9f), DetectUrls = false };
            bottom.Controls.Add(logBox);
            Controls.Add(bottom);

            // 右侧表格与格式切换（双表：左=04输入寄存器 实时数据，右=03保持寄存器 调试辅助）
            Panel right = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
            BuildRightPanel(right);
            Controls.Add(right);
            // Docking is applied from the highest child index down. The header (3) takes the full
            // top strip first, then the log panel (2) the bottom, then the left panel (1), and the
            // fill panel (0) gets what remains. Changing these indexes changes which strips span
            // the full width.
            Controls.SetChildIndex(right, 0);
            Controls.SetChildIndex(left, 1);
            Controls.SetChildIndex(bottom, 2);
            Controls.SetChildIndex(header, 3);
        }

        /// <summary>
        /// Builds the serial, read and write group boxes and the two bottom buttons. The inputs are
        /// kept in fields that Connect, TryReadParams and WriteValues later read as text.
        /// </summary>
        private void BuildLeftPanel(Panel left)
        {
            // ---- 串口设置 ----
            GroupBox gb1 = new GroupBox { Text = " 串口设置 ", Left = 10, Top = 6, Width = 285, Height = 190,
                BackColor = left.BackColor };
            AddLabel(gb1, "端口", 12, 22);
            cmbPort = AddCombo(gb1, 80, 22, 112);
            Button btnRefresh = AddButton(gb1, "刷新", 200, 22, 60, 24);
            btnRefresh.Click += (s, e) => RefreshPorts();

            AddLabel(gb1, "波特率", 12, 50);
            cmbBaud = AddCombo(gb1, 80, 50, 158);
            // These combos stay editable, since AddCombo sets no DropDownList style. That is why
            // Connect parses their text rather than the selected item.
            cmbBaud.Items.AddRange(new object[] { "1200", "2400", "4800", "9600", "19200", "38400", "57600", "115200" });
            cmbBaud.SelectedItem = "9600";

            AddLabel(gb1, "数据位", 12, 78);
            cmbData = AddCombo(gb1, 80, 78, 158);
            cmbData.Items.AddRange(new object[] { "8", "7", "6", "5" });
            cmbData.SelectedItem = "8";

            AddLabel(gb1, "校验位", 12, 106);
            cmbParity = AddCombo(gb1, 80, 106, 158);
            // Connect only looks for the even or odd character in this text. Anything else,
            // including typed text, means no parity.
            cmbParity.Items.AddRange(new object[] { "无(N)", "偶(E)", "奇(O)" });
            cmbParity.SelectedItem = "无(N)";

            AddLabel(gb1, "停止位", 12, 134);
            cmbStop = AddCombo(gb1, 80, 134, 158);
            cmbStop.Items.AddRange(new object[] { "1", "1.5", "2" });
            cmbStop.SelectedItem = "1";

            btnConnect = new Button { Text = "连接设备", Left = 12, Top = 164, Width = 260, Height = 26,
                BackColor = C_BRAND, ForeColor = Color.White, FlatStyle = FlatStyle.Flat,
                Font = new Font("Microsoft YaHei", 9f, FontStyle.Bold) };
            btnConnect.FlatAppearance.BorderSize = 0;
            btnConnect.Click += (s, e) => ToggleConnect();
            gb1.Controls.Add(btnConnect);
            left.Controls.Add(gb1);

            // ---- 读取设置 ----
            GroupBox gb2 = new GroupBox { Text = " 读取设置 ", Left = 10, Top = 204, Width = 285, Height = 190,
                BackColor = left.BackColor };
            AddLabel(gb2, "从站地址", 12, 18);
            entSlave = AddText(gb2, 80, 18);
            entSlave.Text = "1";

            AddLabel(gb2, "功能码", 12, 46);
            cmbFc = AddCombo(gb2, 80, 46, 158);
            cmbFc.Items.AddRange(new object[] { "04 读输入寄存器", "03 读保持寄存器" });
            cmbFc.SelectedItem = "04 读输入寄存器";

            AddLabel(gb2, "起始地址", 12, 74);
            entAddr = AddText(gb2, 80, 74);
            entAddr.Text = "0";

            AddLabel(gb2, "数量", 12, 102);
            entQty = AddText(gb2, 80, 102);
            // The default of 49 reads addresses 0 to 48, the whole ChanNames table.
            entQty.Text = "49";

            AddLabel(gb2, "间隔ms", 12, 130);
            entInterval = AddText(gb2, 80, 130);
            // TryReadParams rejects intervals below 100 ms, even for a single read that does not
            // use the interval.
            entInterval.Text = "1000";

            btnRead = AddButton(gb2, "读取一次", 12, 164, 125, 26);
            btnRead.Click += (s, e) => ReadOnce();
            btnPoll = AddButton(gb2, "开始轮询", 147, 164, 125, 26);
            btnPoll.Click += (s, e) => TogglePoll();
            left.Controls.Add(gb2);

            // ---- 写操作 ----
            GroupBox gb3 = new GroupBox { Text = " 写操作（写03保持寄存器）", Left = 10, Top = 402, Width = 285, Height = 158,
                BackColor = left.BackColor };
            AddLabel(gb3, "功能码", 12, 16);
            cmbWfc = AddCombo(gb3, 80, 16, 158);
            cmbWfc.Items.AddRange(new object[] { "06 写单个寄存器", "16 写多个寄存器" });
            cmbWfc.SelectedItem = "06 写单个寄存器";

            AddLabel(gb3, "地址", 12, 44);
            entWAddr = AddText(gb3, 80, 44);
            entWAddr.Text = "0";

            AddLabel(gb3, "值", 12, 72);
            entWVal = AddText(gb3, 80, 72);
            entWVal.Text = "0";

            Label tip = new Label { Text = "多个值用英文逗号分隔（16功能码）", Left = 12, Top = 100, AutoSize = true,
                ForeColor = Color.FromArgb(102, 102, 102), BackColor = gb3.BackColor,
                Font = new Font("Microsoft YaHei", 8f) };
            gb3.Controls.Add(tip);

            btnWrite = new Button { Text = "写入", Left = 12, Top = 128, Width = 260, Height = 26,
                BackColor = C_GREEN, ForeColor = Color.White, FlatStyle = FlatStyle.Flat,
                Font = new Font("Microsoft YaHei", 9f, FontStyle.Bold) };
            btnWrite.FlatAppearance.BorderSize = 0;
            btnWrite.Click += (s, e) => WriteValues();
            gb3.Controls.Add(btnWrite);
            left.Controls.Add(gb3);

            Button btnCalib = AddButton(left, "调试标定", 12, 568, 126, 26);
            btnCalib.Font = new Font("Microsoft YaHei", 9f, FontStyle.Bold);
            btnCalib.Click += (s, e) =>
            {
                // The dialog works through this form's open port, so it is refused while
                // disconnected. ShowDialog blocks the form until the dialog closes.
                if (!CheckConnected()) return;
                new CalibForm(this).ShowDialog(this);
            };

            Button btnHelp = AddButton(left, "使用说明", 146, 568, 126, 26);
            btnHelp.Click += (s, e) => new HelpForm(Icon).ShowDialog(this);
        }

        /// <summary>
        /// Builds the format bar and the two grids side by side. The format combo and the checkbox
        /// only redraw or clear the grids and send nothing to the device.
        /// </summary>
        private void BuildRightPanel(Panel right)
        {
            // 格式切换条（在 SplitContainer 上方）
            Panel top = new Panel { Dock = DockStyle.Top, Height = 36, BackColor = Color.FromArgb(234, 242, 232) };
            Label fmtLbl = new Label { Text = "数据显示", ForeColor = C_BRAND, BackColor = top.BackColor,
                Font = new Font("Microsoft YaHei", 9f, FontStyle.Bold), AutoSize = true, Location = new Point(10, 8) };
            Label fmtL = new Label { Text = "格式：", BackColor = top.BackColor, AutoSize = true, Location = new Point(140, 8) };
            cmbFmt = new ComboBox { Left = 188, Top = 5, Width = 90, DropDownStyle = ComboBoxStyle.DropDownList };
            cmbFmt.Items.AddRange(new object[] { "DEC", "HEX", "SIGNED" });
            cmbFmt.SelectedItem = "DEC";
            // Both grids are redrawn from the cached currentValues and auxValues, so a format
            // change needs no new read.
            cmbFmt.SelectedIndexChanged += (s, e) => { UpdateGrid(); UpdateGridAux(); };

            CheckBox chk3 = new CheckBox { Text = "同时读03保持寄存器", Left = 300, Top = 8, AutoSize = true,
                BackColor = top.BackColor, ForeColor = C_BRAND, Font = new Font("Microsoft YaHei", 9f), Checked = true };
            // Unchecking clears the right grid at once, and the communication thread skips the
            // holding-register read from its next exchange on. Checking it again leaves the grid
            // empty until the next read.
            chk3.CheckedChanged += (s, e) => { auxOn = chk3.Checked; if (!auxOn && gridAux != null) gridAux.Rows.Clear(); };
            top.Controls.Add(fmtLbl); top.Controls.Add(fmtL); top.Controls.Add(cmbFmt); top.Controls.Add(chk3);
            right.Controls.Add(top);

            // 主表：04 输入寄存器（实时数据）
            grid = new DataGridView
            {
                Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, ReadOnly = true,
                RowHeadersVisible = false, BackgroundColor = Color.White, BorderStyle = BorderStyle.None,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None, SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                Font = new Font("Microsoft YaHei", 9f)
            };
            grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(222, 238, 216);
            grid.DefaultCellStyle.SelectionForeColor = Color.Black;
            grid.Columns.Add("channel", "通道名称");
            grid.Columns.Add("addr", "寄存器地址");
            grid.Columns.Add("value", "04 输入寄存器");
            grid.Columns["channel"].Width = 130;
            grid.Columns["addr"].Width = 80;
            grid.Columns["value"].Width = 130;

            // 辅助表：03 保持寄存器
            gridAux = new DataGridView
            {
                Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, ReadOnly = true,
                RowHeadersVisible = false, BackgroundColor = Color.White, BorderStyle = BorderStyle.None,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None, SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                Font = new Font("Microsoft YaHei", 9f)
            };
            gridAux.DefaultCellStyle.SelectionBackColor = Color.FromArgb(222, 238, 216);
            gridAux.DefaultCellStyle.SelectionForeColor = Color.Black;
            gridAux.Columns.Add("channel", "通道名称");
            gridAux.Columns.Add("addr", "地址");
            gridAux.Columns.Add("value", "03 保持寄存器");
            gridAux.Columns["channel"].Width = 140;
            gridAux.Columns["addr"].Width = 60;
            gridAux.Columns["value"].Width = 120;

            // 左右对比容器
            SplitContainer split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Vertical,
                Size = new Size(880, 600) };
            // The container was given an explicit size first, so this splitter distance and the
            // 300/280 minimum widths fit inside it before docking resizes it.
            split.SplitterDistance = 440;
            split.Panel1MinSize = 300; split.Panel2MinSize = 280;
            split.Panel1.Controls.Add(grid);
            split.Panel2.Controls.Add(gridAux);
            right.Controls.Add(split);
            right.Controls.Add(top);
            // The split gets index 0 so it is docked last and fills the space under the 36 px
            // format bar.
            right.Controls.SetChildIndex(split, 0);
            right.Controls.SetChildIndex(top, 1);
        }

        private static void AddLabel(Control parent, string text, int x, int y)
        {
            // Fixed 64×24 size and the parent's background, so every caption lines up at the same
            // height as the combo or text box beside it.
            Label lb = new Label { Text = text, Left = x, Top = y, AutoSize = false, Size = new Size(64, 24),
                TextAlign = ContentAlignment.MiddleLeft, BackColor = parent.BackColor,
                Font = new Font("Microsoft YaHei", 9f) };
            parent.Controls.Add(lb);
        }

        private static ComboBox AddCombo(Control parent, int x, int y, int w)
        {
            // Default DropDown style, so the user can type a value that is not in the list, such
            // as a port name or baud rate.
            ComboBox cmb = new ComboBox { Left = x, Top = y, Width = w };
            parent.Controls.Add(cmb);
            return cmb;
        }

        private static TextBox AddText(Control parent, int x, int y)
        {
            TextBox tb = new TextBox { Left = x, Top = y, Width = 158 };
            parent.Controls.Add(tb);
            return tb;
        }

        private static Button AddButton(Control parent, string text, int x, int y, int w, int h)
        {
            Button b = new Button { Text = text, Left = x, Top = y, Width = w, Height = h, FlatStyle = FlatStyle.Flat };
            b.FlatAppearance.BorderSize = 1;
            parent.Controls.Add(b);
            return b;
        }

        /// <summary>
        /// Refills the port list. With no ports present, a single placeholder is selected; Connect
        /// recognises it by the characters it contains and refuses it.
        /// </summary>
        private void RefreshPorts()
        {
            string[] ports = SerialPort.GetPortNames();
            cmbPort.Items.Clear();
            if (ports.Length == 0)
            {
                cmbPort.Items.Add("（未检测到串口）");
                cmbPort.SelectedIndex = 0;
            }
            else
            {
                foreach (string p in ports) cmbPort.Items.Add(p);
                cmbPort.SelectedIndex = 0;
            }
        }

        // ------------------------------------------------------------------
        // 连接
        // ------------------------------------------------------------------
        private void ToggleConnect()
        {
            // Port state decides the action: an open port is disconnected, otherwise a new
            // connection is tried with the current settings.
            if (sp != null && sp.IsOpen) Disconnect();
            else Connect();
        }

        private void Connect()
        {
            // Rejects an empty port text and the placeholder added by RefreshPorts, whose text
            // contains the same two characters tested here.
            if (cmbPort.Text.Trim().Length == 0 || cmbPort.Text.Contains("串口"))
            {
                MessageBox.Show(this, "请先选择有效的串口端口", "参数错误",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Takes the text before the first space, so an entry like "COM3 xyz" opens COM3. A
            // plain port name passes through unchanged.
            string port = cmbPort.Text.Split(' ')[0].Trim();
            int baud, dbits;
            // Baud rate and data bits are free text. A non-number stops here, while a number the
            // port does not accept shows up as an exception from Open below.
            if (!int.TryParse(cmbBaud.Text, out baud) || !int.TryParse(cmbData.Text, out dbits))
            {
                MessageBox.Show(this, "串口参数无效", "参数错误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            Parity parity = cmbParity.Text.Contains("偶") ? Parity.Even :
                (cmbParity.Text.Contains("奇") ? Parity.Odd : Parity.None);
            // Any stop-bit text other than "1.5" or "2" means one stop bit.
            StopBits stop = cmbStop.Text == "1.5" ? StopBits.OnePointFive :
                (cmbStop.Text == "2" ? StopBits.Two : StopBits.One);

            try
            {
                // Each ReadByte in ReceiveFrame waits at most one second, so a device that never
                // answers costs about one second per exchange.
                sp = new SerialPort(port, baud, parity, dbits, stop)
                {
                    ReadTimeout = 1000, WriteTimeout = 1000
                };
                sp.Open();
                // Drops anything left in either buffer before the first request is sent.
                sp.DiscardInBuffer();
                sp.DiscardOutBuffer();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "无法打开串口 " + port + "：\n" + ex.Message,
                    "连接失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Setting sp to null makes CheckConnected and ToggleConnect treat the form as
                // disconnected.
                sp = null;
                return;
            }

            // running must be true before the thread starts, or CommLoop would exit straight away.
            running = true;
            commThread = new Thread(CommLoop) { IsBackground = true };
            commThread.Start();

            SetConnectedUi(true);
            AppendLog("已连接 " + port + " @ " + baud + "bps " + dbits + "数据位 " +
                      (parity == Parity.Even ? "偶校验" : (parity == Parity.Odd ? "奇校验" : "无校验")) +
                      " " + stop + "停止位", C_TEAL);
        }

        /// <summary>
        /// Stops the thread before closing the port. running is cleared, then Join waits up to 2 s
        /// for the loop to leave, so an exchange in progress normally finishes while the port is
        /// still open.
        /// </summary>
        private void Disconnect()
        {
            running = false;
            if (commThread != null) { commThread.Join(2000); commThread = null; }
            if (sp != null && sp.IsOpen) sp.Close();
            // pollOn is reset here because the stop command that normally clears it cannot run
            // once the thread has stopped.
            pollOn = false;
            SetConnectedUi(false);
            AppendLog("已断开连接", Color.FromArgb(51, 51, 51));
        }

        private void SetConnectedUi(bool on)
        {
            // Can be called from any thread; off the UI thread it re-posts itself with
            // BeginInvoke. The poll button text is always reset, because a new connection starts
            // with no poll running.
            if (InvokeRequired)
            {
                BeginInvoke((MethodInvoker)(() => SetConnectedUi(on)));
                return;
            }
            btnConnect.Text = on ? "断开连接" : "连接设备";
            btnConnect.BackColor = on ? C_RED : C_BRAND;
            statusLbl.Text = on ? "● 已连接" : "● 未连接";
            statusLbl.ForeColor = on ? Color.FromArgb(172, 232, 164) : Color.FromArgb(255, 179, 179);
            btnPoll.Text = "开始轮询";
            btnPoll.Enabled = on;
        }

        // ------------------------------------------------------------------
        // 通信线程（单串口，读写同一线程串行）
        // ------------------------------------------------------------------
        private void CommLoop()
        {
            // Single worker for all serial traffic. Each pass drains every queued command, runs
            // the poll if it is due, then sleeps. poll holds the active start-poll command and
            // nextPoll its due time; both live only here, and HandleCmd changes them through ref.
            CommCmd poll = null;
            DateTime nextPoll = DateTime.MinValue;

            while (running)
            {
                // 1) 处理命令队列
                while (true)
                {
                    CommCmd cmd;
                    lock (queueLock)
                    {
                        if (cmdQueue.Count == 0) break;
                        cmd = cmdQueue.Dequeue();
                    }
                    HandleCmd(cmd, ref poll, ref nextPoll);
                    // A command can take about a second per timeout, so the flag is checked
                    // between commands to stop promptly after Disconnect.
                    if (!running) return;
                }

                // 2) 轮询
                if (poll != null && DateTime.Now >= nextPoll)
                {
                    try
                    {
                        // A poll that throws is stopped rather than retried. Missing or partial
                        // replies do not throw, because ReceiveFrame turns them into a false
                        // result, so they are only logged and polling goes on.
                        DoRead(poll);
                        if (auxOn) DoReadAux(poll.Slave);   // 同时读 03 保持寄存器
                    }
                    catch (Exception ex)
                    {
                        AppendLog("轮询读取异常：" + ex.Message, C_RED);
                        poll = null; pollOn = false;
                        SetPollBtn(false);
                        // continue skips the nextPoll update below, which would read poll.Interval
                        // after poll has been set to null.
                        continue;
                    }
                    // The next due time is measured from the end of the read. The period is
                    // therefore the interval plus the exchange time: a 1000 ms interval and a 200
                    // ms exchange give a read every 1.2 s.
                    nextPoll = DateTime.Now.AddMilliseconds(poll.Interval);
                }

                // Sleeps until the poll is due, but at least 10 ms and at most 150 ms, so a queued
                // command waits about 150 ms at most. With a 1000 ms interval the loop wakes about
                // seven times between polls; with no poll it sleeps 50 ms.
                int sleep = (poll == null) ? 50 : (int)(nextPoll - DateTime.Now).TotalMilliseconds;
                if (sleep < 10) sleep = 10;
                Thread.Sleep(Math.Min(sleep, 150));
            }
        }

        private void HandleCmd(CommCmd cmd, ref CommCmd poll, ref DateTime next)
        {
            // Read and write failures are only logged, and the loop carries on. A start replaces
            // any current poll and makes it due at once; a stop drops it.
            switch (cmd.Type)
            {
                case 0: // 单次读
                    // The holding-register read follows the requested read inside the same
                    // command, so one click gives two exchanges when the checkbox is on.
                    try { DoRead(cmd); if (auxOn) DoReadAux(cmd.Slave); }
                    catch (Exception ex) { AppendLog("读取异常：" + ex.Message, C_RED); }
                    break;
                case 1: // 写
                    try { DoWrite(cmd); }
                    catch (Exception ex) { AppendLog("写入异常：" + ex.Message, C_RED); }
                    break;
                case 2: // 开始轮询
                    poll = cmd; pollOn = true; next = DateTime.Now;
                    SetPollBtn(true);
                    AppendLog("开始轮询：从站" + cmd.Slave + " " + ModbusCore.FcLabel(cmd.Fc) +
                              " 起始" + cmd.Start + " 数量" + cmd.Qty + " 间隔" + cmd.Interval + "ms",
                              Color.FromArgb(51, 51, 51));
                    break;
                case 3: // 停止轮询
                    poll = null; pollOn = false; SetPollBtn(false);
                    AppendLog("已停止轮询", Color.FromArgb(51, 51, 51));
                    break;
            }
        }

        private void DoRead(CommCmd cmd)
        {
            List<int> values;
            string err;
            // Any failed step logs and returns without touching currentValues, so the grid keeps
            // the last good data. Only a successful parse replaces it.
            lock (spLock)
            {
                // Drops stale bytes, such as a late reply to an earlier timed-out request, so that
                // ReceiveFrame starts on this reply.
                sp.DiscardInBuffer();
                byte[] req = ModbusCore.BuildRead(cmd.Slave, cmd.Fc, cmd.Start, cmd.Qty);
                sp.Write(req, 0, req.Length);
                AppendLog("TX " + ModbusCore.Hex(req), C_BRAND);

                byte[] resp;
                string rx;
                if (!ReceiveFrame(cmd.Slave, out resp, out rx))
                {
                    AppendLog("RX 无数据：" + rx, C_RED);
                    return;
                }
                AppendLog("RX " + ModbusCore.Hex(resp), C_GREEN);

                if (!ModbusCore.ParseResponse(resp, cmd.Fc, out values, out err))
                {
                    AppendLog("解析失败：" + err, C_RED);
                    return;
                }
                currentValues = values;
                currentIsCoil = false;
                // Ties list index to address: a read from 30 returning 10 values is shown as
                // addresses 30 to 39.
                currentStart = cmd.Start;
                currentFc = cmd.Fc;
                // UpdateGrid posts itself to the UI thread and reads currentValues when it runs,
                // not at this point.
                UpdateGrid();
                AppendLog("读取成功：" + values.Count + " 项（" + ModbusCore.FcLabel(cmd.Fc) + "）", C_TEAL);
            }
        }

        /// <summary>读 03 保持寄存器（地址 0~46），用于调试辅助显示。</summary>
        private void DoReadAux(int slave)
        {
            // Always reads holding registers 0 to 46 of the given slave, whatever the main read
            // settings are, and stores them in auxValues for the right grid. On failure it logs
            // and keeps the previous values.
            lock (spLock)
            {
                sp.DiscardInBuffer();
                byte[] req = ModbusCore.BuildRead(slave, FC_READ_HOLDING, AUX_START, AUX_QTY);
                sp.Write(req, 0, req.Length);
                AppendLog("TX " + ModbusCore.Hex(req), C_BRAND);

                byte[] resp; string rx;
                if (!ReceiveFrame(slave, out resp, out rx))
                {
                    AppendLog("RX 无数据(03)：" + rx, C_RED);
                    return;
                }
                AppendLog("RX " + ModbusCore.Hex(resp), C_GREEN);

                List<int> values; string err;
                if (!ModbusCore.ParseResponse(resp, FC_READ_HOLDING, out values, out err))
                {
                    AppendLog("解析失败(03)：" + err, C_RED);
                    return;
                }
                auxValues = values;
                UpdateGridAux();
                AppendLog("读取成功(03)：" + values.Count + " 项", C_TEAL);
            }
        }

        private void DoWrite(CommCmd cmd)
        {
            lock (spLock)
            {
                sp.DiscardInBuffer();
                byte[] req;
                // Only function 6 or 16 builds a request; any other code returns before anything
                // is sent. Function 6 uses only the first value, and WriteValues always supplies
                // at least one.
                switch (cmd.WFc)
                {
                    case FC_WRITE_REG:
                        req = ModbusCore.BuildWriteReg(cmd.Slave, cmd.WAddr, cmd.WValues[0]);
                        break;
                    case FC_WRITE_MULTI_REGS:
                        req = ModbusCore.BuildWriteMultiRegs(cmd.Slave, cmd.WAddr, cmd.WValues);
                        break;
                    default:
                        return;
                }
                sp.Write(req, 0, req.Length);
                AppendLog("TX " + ModbusCore.Hex(req), C_BRAND);

                byte[] resp;
                string rx;
                if (!ReceiveFrame(cmd.Slave, out resp, out rx))
                {
                    AppendLog("RX 无数据：" + rx, C_RED);
                    return;
                }
                AppendLog("RX " + ModbusCore.Hex(resp), C_GREEN);

                List<int> dummy;
                string err;
                // Only the success flag and error text of the parse are used; the returned list is
                // ignored.
                if (!ModbusCore.ParseResponse(resp, cmd.WFc, out dummy, out err))
                {
                    AppendLog("写入失败：" + err, C_RED);
                    return;
                }
                int n = (cmd.WFc == FC_WRITE_REG) ? 1 : cmd.WValues.Length;
                AppendLog("写入成功：" + n + " 项（" + ModbusCore.FcLabel(cmd.WFc) + "，地址 " + cmd.WAddr + "）", C_TEAL);

                // 写入成功后自动回读 03 保持寄存器，刷新显示的配置参数
                if (auxOn) DoReadAux(cmd.Slave);
            }
        }

        // ------------------------------------------------------------------
        // 调试标定用：从独立对话框调用的阻塞式读/写（复用通信线程的串口锁）
        // ------------------------------------------------------------------
        internal List<int> CalibRead(int start, int qty, out string err)
        {
            // Blocking holding-register read for the calibration dialog. It runs on the caller's
            // thread and waits on spLock if the communication thread is mid-exchange. It returns
            // null with err set on timeout, parse failure or port exception, and logs frames like
            // the other exchanges.
            err = null;
            // TryParse leaves 0 on failure, so bad text such as "abc" and out-of-range values such
            // as 300 both fall back to slave 1 instead of being rejected.
            int slave = 1; int.TryParse(entSlave.Text, out slave);
            if (slave < 1 || slave > 247) slave = 1;
            lock (spLock)
            {
                try
                {
                    sp.DiscardInBuffer();
                    byte[] req = ModbusCore.BuildRead(slave, FC_READ_HOLDING, start, qty);
                    sp.Write(req, 0, req.Length);
                    AppendLog("TX " + ModbusCore.Hex(req), C_BRAND);

                    byte[] resp; string rx;
                    if (!ReceiveFrame(slave, out resp, out rx)) { err = rx; return null; }
                    AppendLog("RX " + ModbusCore.Hex(resp), C_GREEN);

                    List<int> values; string parseErr;
                    if (!ModbusCore.ParseResponse(resp, FC_READ_HOLDING, out values, out parseErr)) { err = parseErr; return null; }
                    return values;
                }
                catch (Exception ex) { err = "串口错误：" + ex.Message; return null; }
            }
        }

        internal bool CalibWriteReg(int addr, int value, out string err)
        {
            // Writes one register with function 6 for the calibration dialog, using the same slave
            // fallback, lock and error reporting as CalibRead. It returns true only after a reply
            // that parses, and unlike DoWrite it does no read-back.
            err = null;
            int slave = 1; int.TryParse(entSlave.Text, out slave);
            if (slave < 1 || slave > 247) slave = 1;
            lock (spLock)
            {
                try
                {
                    sp.DiscardInBuffer();
                    byte[] req = ModbusCore.BuildWriteReg(slave, addr, value);
                    sp.Write(req, 0, req.Length);
                    AppendLog("TX " + ModbusCore.Hex(req), C_BRAND);

                    byte[] resp; string rx;
                    if (!ReceiveFrame(slave, out resp, out rx)) { err = rx; return false; }
                    AppendLog("RX " + ModbusCore.Hex(resp), C_GREEN);

                    List<int> dummy; string parseErr;
                    if (!ModbusCore.ParseResponse(resp, FC_WRITE_REG, out dummy, out parseErr)) { err = parseErr; return false; }
                    return true;
                }
                catch (Exception ex) { err = "串口错误：" + ex.Message; return false; }
            }
        }

        /// <summary>字节流同步：丢弃不匹配从站地址的噪声字节，精准定位一帧响应。</summary>
        private bool ReceiveFrame(int slave, out byte[] raw, out string err)
        {
            // Reads one reply byte by byte and sizes it from its header: 5 bytes for an exception
            // reply, 8 for a write echo, and 5 plus the byte count for a read reply. It does not
            // check the CRC here; raw goes on to ParseResponse. Timeouts and port errors become
            // false plus an err text instead of exceptions.
            raw = null;
            err = null;
            try
            {
                // 1) 从串口流中找到从站地址（on a shared RS-485, skip other slaves' data）
                int addr;
                while (true)
                {
                    // ReadByte waits up to ReadTimeout and throws TimeoutException, which is
                    // caught at the end. The negative check covers the end-of-stream result.
                    addr = sp.ReadByte();
                    if (addr < 0) { err = "接收超时（无响应）"; return false; }
                    if (addr == slave) break;
                    // non-matching byte — discard and keep scanning
                }

                // 2) 读帧头：功能码（bit7=异常）
                int fc = sp.ReadByte();
                if (fc < 0) { err = "接收超时（帧头不完整）"; return false; }

                // Bit 7 set marks an exception reply, e.g. 0x83 for a refused function 3 read.
                bool isException = (fc & 0x80) != 0;
                bool isWrite = (fc == FC_WRITE_COIL || fc == FC_WRITE_REG ||
                                fc == FC_WRITE_MULTI_COILS || fc == FC_WRITE_MULTI_REGS);
                bool isNormalRead = (fc >= FC_READ_COILS && fc <= FC_READ_INPUT);

                // Not a recognized response (noise) — skip and resync
                if (!isException && !isWrite && !isNormalRead)
                {
                    // An unknown second byte restarts the search from the next byte. Each retry
                    // goes one call deeper, until a valid header arrives or a read times out.
                    return ReceiveFrame(slave, out raw, out err);
                }

                if (isException)
                {
                    // 异常帧：addr fc err crc(2) = 5 字节
                    raw = new byte[5];
                    raw[0] = (byte)addr;
                    raw[1] = (byte)fc;
                    for (int i = 2; i < 5; i++)
                    {
                        int b = sp.ReadByte();
                        if (b < 0) { err = "接收超时（异常帧不完整）"; return false; }
                        raw[i] = (byte)b;
                    }
                    return true;
                }

                if (isWrite)
                {
                    // 写响应帧：addr fc 地址(2) 值/数量(2) crc(2) = 8 字节
                    raw = new byte[8];
                    raw[0] = (byte)addr;
                    raw[1] = (byte)fc;
                    for (int i = 2; i < 8; i++)
                    {
                        int b = sp.ReadByte();
                        if (b < 0) { err = "接收超时（响应帧不完整）"; return false; }
                        raw[i] = (byte)b;
                    }
                    return true;
                }

                // 正常读响应：addr fc bytecount [data] crc(2)
                int byteCount = sp.ReadByte();
                if (byteCount < 0) { err = "接收超时（无字节计数）"; return false; }

                raw = new byte[byteCount + 5];
                raw[0] = (byte)addr;
                raw[1] = (byte)fc;
                raw[2] = (byte)byteCount;
                for (int i = 3; i < byteCount + 5; i++)
                {
                    int b = sp.ReadByte();
                    if (b < 0) { err = "接收超时（数据帧不完整）"; return false; }
                    raw[i] = (byte)b;
                }
                return true;
            }
            catch (TimeoutException) { err = "接收超时"; return false; }
            catch (Exception ex) { err = "串口错误：" + ex.Message; return false; }
        }

        // ------------------------------------------------------------------
        // UI 辅助
        // ------------------------------------------------------------------
        private static int FcFromText(string text, int def)
        {
            // Takes the number before the first space of a combo entry, so "04 ..." gives 4 and
            // "16 ..." gives 16. Empty text, a leading space or a non-number returns def.
            if (string.IsNullOrEmpty(text)) return def;
            int pos = text.IndexOf(' ');
            if (pos <= 0) return def;
            int v;
            return int.TryParse(text.Substring(0, pos), out v) ? v : def;
        }

        private void AppendLog(string text, Color color)
        {
            // Can be called from any thread; off the UI thread it re-posts itself. The timestamp
            // is taken when the UI thread writes the line, not when the caller posted it.
            if (logBox.InvokeRequired)
            {
                logBox.BeginInvoke((MethodInvoker)(() => AppendLog(text, color)));
                return;
            }
            // Colour is applied by moving the selection to the end before appending. The box then
            // scrolls to the newest line.
            logBox.SelectionStart = logBox.TextLength;
            logBox.SelectionColor = color;
            logBox.AppendText("[" + DateTime.Now.ToString("HH:mm:ss.fff") + "] " + text + "\n");
            logBox.ScrollToCaret();
        }

        private void SetPollBtn(bool on)
        {
            // Only the button text changes here; the real poll state lives in pollOn and in
            // CommLoop's poll variable.
            if (btnPoll.InvokeRequired)
            {
                BeginInvoke((MethodInvoker)(() => SetPollBtn(on)));
                return;
            }
            btnPoll.Text = on ? "停止轮询" : "开始轮询";
        }

        private void Msg(string text)
        {
            MessageBox.Show(this, text, "参数错误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        // ----------------------------------------------------------------
        // 品牌配色（深绿主色 + 绿色点缀，告警用红）
        // ----------------------------------------------------------------
        private static readonly Color C_BRAND = Color.FromArgb(0x10, 0x66, 0x3A);  // #10663A 主色（深绿）
        private static readonly Color C_GREEN = Color.FromArgb(0x3E, 0x84, 0x42);  // #3E8442 绿色点缀
        private static readonly Color C_RED = Color.FromArgb(0xC6, 0x28, 0x28);    // #C62828 告警/错误
        private static readonly Color C_TEAL = Color.FromArgb(0x00, 0x6E, 0x3C);   // #006E3C 成功日志

        // ---------------- 事件处理 ----------------
        private void ReadOnce()
        {
            // Checks the read settings, including the interval even though a single read does not
            // use it, then queues a type 0 command. The reply is handled later on the
            // communication thread.
            int slave, fc, start, qty, interval;
            if (!TryReadParams(out slave, out fc, out start, out qty, out interval)) return;
            if (!CheckConnected()) return;
            CommCmd cmd = new CommCmd { Type = 0, Slave = slave, Fc = fc, Start = start, Qty = qty };
            Enqueue(cmd);
        }

        private void TogglePoll()
        {
            // pollOn decides between stop and start. A second click before the thread handles the
            // first still sees the old value and queues another start, which replaces the first
            // poll when it is handled.
            if (!CheckConnected()) return;
            if (pollOn)
            {
                Enqueue(new CommCmd { Type = 3 });
            }
            else
            {
                int slave, fc, start, qty, interval;
                if (!TryReadParams(out slave, out fc, out start, out qty, out interval)) return;
                Enqueue(new CommCmd { Type = 2, Slave = slave, Fc = fc, Start = start, Qty = qty, Interval = interval });
            }
        }

        private void WriteValues()
        {
            // Checks the write settings on the UI thread and queues a type 1 command. Values from
            // -32768 to 65535 are accepted and masked to 16 bits, so -1 becomes 65535 (0xFFFF) and
            // 40000 stays 40000.
            int slave;
            if (!int.TryParse(entSlave.Text, out slave) || slave < 1 || slave > 247)
            {
                Msg("从站地址范围 1~247");
                return;
            }
            int addr;
            if (!int.TryParse(entWAddr.Text, out addr) || addr < 0)
            {
                Msg("写地址无效");
                return;
            }
            int wfc = FcFromText(cmbWfc.Text, FC_WRITE_REG);

            int[] values;
            string valsText = entWVal.Text.Trim();
            if (wfc == FC_WRITE_REG)
            {
                int v;
                if (!int.TryParse(valsText, out v) || v < -32768 || v > 65535)
                {
                    Msg("寄存器值范围 -32768~65535");
                    return;
                }
                values = new[] { v & 0xFFFF };
            }
            else
            {
                // Empty pieces are skipped, so "10, ,20," gives [10, 20]. Any piece that is not a
                // number rejects the whole list.
                string[] parts = valsText.Split(',');
                List<int> list = new List<int>();
                foreach (string part in parts)
                {
                    string s = part.Trim();
                    if (s.Length == 0) continue;
                    int v;
                    if (!int.TryParse(s, out v) || v < -32768 || v > 65535)
                    {
                        Msg("寄存器值范围 -32768~65535");
                        return;
                    }
                    list.Add(v & 0xFFFF);
                }
                if (list.Count == 0)
                {
                    Msg("请输入要写入的值列表");
                    return;
                }
                // 123 is the largest register count a single function 16 request may carry in
                // Modbus.
                if (list.Count > 123)
                {
                    Msg("一次最多写 123 个寄存器");
                    return;
                }
                values = list.ToArray();
            }

            // The connection is checked after validation, so input errors are reported even while
            // disconnected.
            if (!CheckConnected()) return;
            CommCmd cmd = new CommCmd
            {
                Type = 1, Slave = slave, WFc = wfc, WAddr = addr, WValues = values
            };
            Enqueue(cmd);
        }

        private bool CheckConnected()
        {
            // Checks only the port, not the thread. It is called before every UI action that sends
            // a request.
            if (sp == null || !sp.IsOpen)
            {
                Msg("请先连接设备");
                return false;
            }
            return true;
        }

        private void Enqueue(CommCmd cmd)
        {
            // The only producer side of the queue; nothing is sent until CommLoop takes the
            // command.
            lock (queueLock) { cmdQueue.Enqueue(cmd); }
        }

        private bool TryReadParams(out int slave, out int fc, out int start, out int qty, out int interval)
        {
            // Checks the read inputs in order and shows a message for the first one that fails.
            // The function code comes from the combo text and falls back to 4. The quantity is
            // limited to 1 to 125, the Modbus maximum for one register read.
            interval = qty = start = fc = slave = 0;
            if (!int.TryParse(entSlave.Text, out slave) || slave < 1 || slave > 247)
            {
                Msg("从站地址范围 1~247");
                return false;
            }
            fc = FcFromText(cmbFc.Text, FC_READ_INPUT);
            if (!int.TryParse(entAddr.Text, out start) || start < 0)
            {
                Msg("起始地址无效");
                return false;
            }
            if (!int.TryParse(entQty.Text, out qty))
            {
                Msg("数量无效");
                return false;
            }
            if (qty < 1 || qty > 125)
            {
                Msg("寄存器数量范围 1~125");
                return false;
            }
            if (!int.TryParse(entInterval.Text, out interval) || interval < 100)
            {
                Msg("轮询间隔最小 100ms");
                return false;
            }
            return true;
        }

        // ------------------------ 显示刷新 ------------------------
        private void UpdateGrid()
        {
            // Rebuilds the left grid from currentValues. Addresses without a name (10, 12 to 16,
            // 23 to 31, 43 to 45, and anything past 48) are skipped. HEX shows four hex digits.
            // SIGNED, or a Signed04 address, shows the value as signed 16-bit, so 65531 at address
            // 35 appears as -5. Anything else is plain decimal. After a holding-register read, the
            // names, signed addresses and value column title are the right grid's instead.
            if (grid.InvokeRequired) { grid.BeginInvoke((MethodInvoker)UpdateGrid); return; }
            grid.Rows.Clear();
            bool isHolding = currentFc == FC_READ_HOLDING;
            grid.Columns["value"].HeaderText = isHolding ? "03 保持寄存器" : "04 输入寄存器";
            if (currentValues.Count == 0) return;
            string fmt = (cmbFmt.SelectedItem == null) ? "DEC" : cmbFmt.SelectedItem.ToString();
            for (int i = 0; i < currentValues.Count; i++)
            {
                int addr = currentStart + i;
                string ch = isHolding ? AuxName(addr) : ChanName(addr);
                if (string.IsNullOrEmpty(ch)) continue;            // 保留/未使用地址不显示
                int v = currentValues[i];
                bool isSigned = (isHolding ? Signed03 : Signed04).Contains(addr);
                string disp;
                if (fmt == "HEX") disp = v.ToString("X4");
                else if (fmt == "SIGNED" || isSigned) disp = ((short)v).ToString();   // 温度等有符号
                else disp = v.ToString();
                grid.Rows.Add(ch, addr.ToString(), disp);
            }
        }

        /// <summary>刷新 03 各通道保持寄存器（调试辅助表）。表已按地址顺序排列，第 i 项=地址 AUX_START+i。</summary>
        private void UpdateGridAux()
        {
            // Uses the same formatting rules as UpdateGrid, with Signed03. The address column is
            // the list index i, which equals the register address only because AUX_START is 0.
            if (gridAux.InvokeRequired) { gridAux.BeginInvoke((MethodInvoker)UpdateGridAux); return; }
            gridAux.Rows.Clear();
            if (auxValues.Count == 0) return;
            string fmt = (cmbFmt.SelectedItem == null) ? "DEC" : cmbFmt.SelectedItem.ToString();
            for (int i = 0; i < auxValues.Count; i++)
            {
                int addr = i;
                string ch = AuxName(addr);
                if (string.IsNullOrEmpty(ch)) continue;
                int v = auxValues[i];
                bool isSigned = Signed03.Contains(addr);
                string disp;
                if (fmt == "HEX") disp = v.ToString("X4");
                else if (fmt == "SIGNED" || isSigned) disp = ((short)v).ToString();
                else disp = v.ToString();
                gridAux.Rows.Add(ch, addr.ToString(), disp);
            }
        }

        private static string ChanName(int addr)
        {
            // Returns empty for addresses outside 0 to 48 as well as for unnamed slots; UpdateGrid
            // hides both alike.
            return (addr >= 0 && addr < ChanNames.Length) ? ChanNames[addr] : "";
        }

        private static string AuxName(int addr)
        {
            return (addr >= 0 && addr < AuxChanNames.Length) ? AuxChanNames[addr] : "";
        }

        /// <summary>
        /// The array length and its unnamed slots decide which rows the main grid shows. The
        /// default quantity of 49 reads exactly this range.
        /// </summary>
        private static string[] BuildChanNames()
        {
            var names = new string[49];                                 // addr 0..48，未列出=保留/未使用地址
            names[0] = "加热温度";
            names[1] = "参考温度";
            names[2] = "温差";
            names[3] = "最大温差";
            names[4] = "系数";
            names[5] = "spd";
            names[6] = "半径";
            names[7] = "f高";
            names[8] = "f低";
            names[9] = "计算标志";
            names[11] = "小时累计";
            names[17] = "年"; names[18] = "月"; names[19] = "日";
            names[20] = "时"; names[21] = "分"; names[22] = "秒";
            names[32] = "心跳";
            names[33] = "T1";
            names[34] = "T2";
            names[35] = "T3";
            names[36] = "T4";
            names[37] = "电压";
            names[38] = "电流";
            names[39] = "R1";
            names[40] = "R2";
            names[41] = "R3";
            names[42] = "R4";
            names[46] = "ADC配置字"; names[47] = "滤波系数"; names[48] = "AD输出值";
            return names;
        }

        /// <summary>03 保持寄存器辅助表通道名（按 03 地址顺序，未列出=不显示）。</summary>
        private static string[] BuildAuxNames()
        {
            // Length 47 matches AUX_QTY. Slots left null (3, 6 and 14 to 34) are hidden by
            // UpdateGridAux.
            var a = new string[AUX_QTY];
            a[0] = "参考参数"; a[1] = "串口1地址"; a[2] = "串口1波特率"; a[4] = "串口2地址"; a[5] = "串口2波特率";
            a[7] = "最大温差(0.0)";
            a[8] = "系数"; a[9] = "半径mm"; a[10] = "计算标志"; a[11] = "ADC配置字"; a[12] = "滤波系数";
            a[13] = "DA值";
            a[35] = "1通道零点修正"; a[36] = "1通道满度修正";
            a[37] = "2通道零点修正"; a[38] = "2通道满度修正";
            a[39] = "3通道零点修正"; a[40] = "3通道满度修正";
            a[41] = "4通道零点修正"; a[42] = "4通道满度修正";
            a[43] = "电流零点修正"; a[44] = "电流满度修正";
            a[45] = "电压零点修正"; a[46] = "电压满度修正";
            return a;
        }
    }
}
