using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WelvoNex.Tests
{
    /// <summary>
    /// The windows' jobs against the sensor stand-in on /dev/ttyUSB0 (run through
    /// stubs/serial-line.sh, on an X display). The stand-in keeps its registers for the whole run,
    /// so each test writes only registers that no other test reads.
    /// </summary>
    public class MainFormTests : IDisposable
    {
        private readonly MainForm form = new MainForm();

        public MainFormTests()
        {
            form.Show();
            // DoEvents lets the messages queued by Show run before a test starts clicking.
            Application.DoEvents();
        }

        public void Dispose()
        {
            var sp = Get<System.IO.Ports.SerialPort>("sp");
            // The connect button toggles to disconnect while the port is open, as
            // ConnectsAndDisconnects shows, so clicking it releases the port before the form is
            // closed.
            if (sp != null && sp.IsOpen) Get<Button>("btnConnect").PerformClick();
            form.Close();
            form.Dispose();
        }

        private T Get<T>(string field)
        {
            // A wrong field name throws here, because GetField then returns null. A field of
            // another type throws InvalidCastException.
            return (T)typeof(MainForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        private string Log { get { return Get<RichTextBox>("logBox").Text; } }

        private static void WaitFor(Func<bool> done, int ms = 5000)
        {
            var sw = Stopwatch.StartNew();
            // DoEvents pumps the UI queue so replies posted to the form get drawn. The final
            // Assert makes a timeout fail the test instead of returning quietly.
            while (!done() && sw.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(10); }
            Assert.True(done(), "timed out");
        }

        private static T Find<T>(Control parent, string text) where T : Control
        {
            // Depth-first search through nested containers. It returns the first control of type T
            // whose Text matches exactly, or null when none does.
            foreach (Control c in parent.Controls)
            {
                if (c is T && c.Text == text) return (T)c;
                var inner = Find<T>(c, text);
                if (inner != null) return inner;
            }
            return null;
        }

        /// <summary>Clicks, then reads and closes the modal window that the click opens.</summary>
        private static string WhileModal(Action click, Func<Form, string> read)
        {
            string seen = null;
            // The timer starts before the click because a modal window blocks click() inside its
            // own message loop. Tick still fires there, finds the topmost modal form, reads it and
            // closes it, and that lets click() return. If no modal window opens, seen stays null.
            using (var timer = new System.Windows.Forms.Timer { Interval = 50 })
            {
                timer.Tick += (s, e) =>
                {
                    var top = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal);
                    if (top == null) return;
                    timer.Stop();
                    seen = read(top);
                    top.Close();
                };
                timer.Start();
                click();
            }
            return seen;
        }

        private static int Count(string text, string part)
        {
            int n = 0;
            // Restarting one past each hit counts every occurrence, overlapping ones included.
            for (int i = text.IndexOf(part); i >= 0; i = text.IndexOf(part, i + 1)) n++;
            return n;
        }

        private void Connect()
        {
            Get<ComboBox>("cmbPort").SelectedItem = "/dev/ttyUSB0";
            Get<Button>("btnConnect").PerformClick();
            // The wait ends on the connected line in the log, not on the click, since the window
            // logs it only once the port is open.
            WaitFor(() => Log.Contains("已连接 /dev/ttyUSB0"));
        }

        /// <summary>Reads once and waits for the reply to be drawn.</summary>
        private void ReadOnce()
        {
            int before = Count(Log, "读取成功");
            Get<Button>("btnRead").PerformClick();
            // With auxOn set, one read also issues the holding-register read, so two success lines
            // are expected. The DoEvents after the wait lets the grids redraw.
            WaitFor(() => Count(Log, "读取成功") >= before + (Get<bool>("auxOn") ? 2 : 1));
            Application.DoEvents();
        }

        private static Dictionary<int, string> Rows(DataGridView grid)
        {
            // Maps cell 1, parsed as the address, to the text in cell 2. ToDictionary throws if
            // two rows share an address.
            return grid.Rows.Cast<DataGridViewRow>().ToDictionary(
                r => int.Parse((string)r.Cells[1].Value), r => (string)r.Cells[2].Value);
        }

        [Fact]
        public void ConnectsAndDisconnects()
        {
            Connect();
            Assert.Equal("● 已连接", Get<Label>("statusLbl").Text);
            Assert.Equal("断开连接", Get<Button>("btnConnect").Text);
            Get<Button>("btnConnect").PerformClick();
            Assert.Equal("● 未连接", Get<Label>("statusLbl").Text);
            Assert.Equal("连接设备", Get<Button>("btnConnect").Text);
            WaitFor(() => Log.Contains("已断开连接"));
        }

        [Fact]
        public void ReadsInputRegistersAndTheHoldingTable()
        {
            Connect();
            ReadOnce();
            Assert.Contains("TX 01 04 00 00 00 31 31 DE", Log);
            var left = Rows(Get<DataGridView>("grid"));
            Assert.Equal(31, left.Count);
            Assert.False(left.ContainsKey(10));
            Assert.Equal("-5", left[35]);
            Assert.Equal("-6", left[41]);
            Assert.Equal("32768", left[48]);
            var right = Rows(Get<DataGridView>("gridAux"));
            Assert.Equal(24, right.Count);
            Assert.Equal("7", right[2]);
            Assert.Equal("-1", right[43]);
            Assert.Equal("2843", right[44]);
        }

        [Fact]
        public void PollsUntilStopped()
        {
            Connect();
            Get<TextBox>("entInterval").Text = "100";
            Get<Button>("btnPoll").PerformClick();
            WaitFor(() => Count(Log, "TX 01 04") >= 3);
            Assert.Equal("停止轮询", Get<Button>("btnPoll").Text);
            string beat = Rows(Get<DataGridView>("grid"))[32];
            WaitFor(() => Rows(Get<DataGridView>("grid"))[32] != beat);
            Get<Button>("btnPoll").PerformClick();
            WaitFor(() => Log.Contains("已停止轮询"));
            Assert.Equal("开始轮询", Get<Button>("btnPoll").Text);
            int sent = Count(Log, "TX 01 04");
            // 400 ms spans four 100 ms intervals, so no new 04 request in that time shows the poll
            // timer has stopped.
            Thread.Sleep(400);
            Application.DoEvents();
            Assert.Equal(sent, Count(Log, "TX 01 04"));
        }

        [Fact]
        public void WritesOneAndSeveralRegistersAndReadsThemBack()
        {
            Connect();
            Get<TextBox>("entWAddr").Text = "9";
            Get<TextBox>("entWVal").Text = "31";
            Get<Button>("btnWrite").PerformClick();
            WaitFor(() => Log.Contains("读取成功(03)"));
            // 31 is 0x1F. The window follows the write with a 03 read, and that read is what the
            // wait above checks.
            Assert.Contains("TX 01 06 00 09 00 1F", Log);
            Assert.Equal("31", Rows(Get<DataGridView>("gridAux"))[9]);

            Get<ComboBox>("cmbWfc").SelectedItem = "16 写多个寄存器";
            Get<TextBox>("entWAddr").Text = "12";
            Get<TextBox>("entWVal").Text = "2, -2";
            Get<Button>("btnWrite").PerformClick();
            WaitFor(() => Count(Log, "读取成功(03)") == 2);
            // 00 0C is address 12, 00 02 the count, 04 the byte count, and -2 goes out as FF FE.
            Assert.Contains("TX 01 10 00 0C 00 02 04 00 02 FF FE", Log);
            var right = Rows(Get<DataGridView>("gridAux"));
            Assert.Equal("2", right[12]);
            // The register keeps 16 bits, so -2 reads back as 65534 in the default format.
            Assert.Equal("65534", right[13]);
        }

        [Fact]
        public void FormatRedrawsBothGridsAndTheHoldingReadCanBeTurnedOff()
        {
            Connect();
            ReadOnce();
            var fmt = Get<ComboBox>("cmbFmt");
            fmt.SelectedItem = "HEX";
            // Input 48 holds 32768, which is 8000 in hex and -32768 signed. Holding 43 holds
            // 65535, which is FFFF or -1.
            Assert.Equal("8000", Rows(Get<DataGridView>("grid"))[48]);
            Assert.Equal("FFFF", Rows(Get<DataGridView>("gridAux"))[43]);
            fmt.SelectedItem = "SIGNED";
            Assert.Equal("-32768", Rows(Get<DataGridView>("grid"))[48]);
            Assert.Equal("-1", Rows(Get<DataGridView>("gridAux"))[43]);

            Find<CheckBox>(form, "同时读03保持寄存器").Checked = false;
            // Clearing the box empties the holding grid at once, and the next read sends no 03
            // request.
            Assert.Equal(0, Get<DataGridView>("gridAux").Rows.Count);
            int holdingReads = Count(Log, "TX 01 03");
            ReadOnce();
            Assert.Equal(holdingReads, Count(Log, "TX 01 03"));
            Assert.Equal(0, Get<DataGridView>("gridAux").Rows.Count);
        }

        [Fact]
        public void CalibrationReadsUnlocksAndWritesTheCorrectionPairs()
        {
            Connect();
            using (var calib = new CalibForm(form))
            {
                // The asserts right after Show expect the read of holding 35~46 to be finished by
                // then, without a click.
                calib.Show();
                Func<string, object> field = n => typeof(CalibForm)
                    .GetField(n, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(calib);
                var grid = (DataGridView)field("gridC");
                var status = (Label)field("statusLbl");
                Func<string> shown = () => string.Join(" ", grid.Rows.Cast<DataGridViewRow>()
                    .Select(r => r.Cells[2].Value + "/" + r.Cells[5].Value));
                Assert.Equal("读取成功：12 个寄存器（地址 35~46）", status.Text);
                Assert.Equal("-1/6192 -9/2843 4/6192 0/6192 -1/2843 0/6192", shown());

                Find<Button>(calib, "解锁(参考参数写808)").PerformClick();
                Assert.Equal("已解锁（03区地址0 写入 808）", status.Text);
                // 808 is 0x0328, written with function 06 to holding 0.
                Assert.Contains("TX 01 06 00 00 03 28", Log);

                // Cell 3 takes a row's new zero. Row 0 is holding 35 (0x23), and -9 goes out as FF
                // F7.
                grid.Rows[0].Cells[3].Value = "-9";
                grid.CurrentCell = grid.Rows[0].Cells[0];
                Find<Button>(calib, "写入选中行").PerformClick();
                Assert.Equal("写入成功（通道1（T1 加热温度））", status.Text);
                Assert.Contains("TX 01 06 00 23 FF F7", Log);

                grid.Rows[1].Cells[6].Value = "2900";
                grid.Rows[2].Cells[3].Value = "-3";
                // Two registers are expected, matching the two edited values: row 1's full scale
                // and row 2's zero.
                Find<Button>(calib, "全部写入").PerformClick();
                Assert.Equal("全部写入完成，共写 2 个寄存器", status.Text);
                // 70000 does not fit in 16 bits, so the row is refused with a status message and
                // the TX count stays unchanged.
                grid.Rows[0].Cells[6].Value = "70000";
                int sent = Count(Log, "TX");
                Find<Button>(calib, "写入选中行").PerformClick();
                Assert.Equal("满度新值无效（0~65535，如 6192、2843）", status.Text);
                Assert.Equal(sent, Count(Log, "TX"));

                Find<Button>(calib, "读取全部").PerformClick();
                // The read-back shows -9 at holding 35, 2900 at 38 and -3 at 39.
                Assert.Equal("-9/6192 -9/2900 -3/6192 0/6192 -1/2843 0/6192", shown());

                // A click on the channel header leaves each row on its own channel's registers.
                typeof(DataGridView).GetMethod("OnMouseClick", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(grid, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0) });
                // The row is found by its address cell reading 45, which is 0x2D, so -2 goes out
                // to it as FF FE.
                var voltage = grid.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells[1].Value == "45");
                voltage.Cells[3].Value = "-2";
                grid.CurrentCell = voltage.Cells[0];
                Find<Button>(calib, "写入选中行").PerformClick();
                Assert.Contains("TX 01 06 00 2D FF FE", Log);
                Find<Button>(calib, "读取全部").PerformClick();
                Assert.Equal("-2", voltage.Cells[2].Value);
            }
        }

        [Fact]
        public void HelpButtonOpensTheHelpText()
        {
            // The help window is modal, so WhileModal reads its single rich text box and then
            // closes it.
            string text = WhileModal(() => Find<Button>(form, "使用说明").PerformClick(),
                f => f.Controls.OfType<RichTextBox>().Single().Text);
            Assert.Contains("【03 保持寄存器（可读写）速查】", text);
            Assert.Contains("35~36 通道1 零点/满度", text);
        }

        [Fact]
        public void InvalidReadSettingsAreRefusedWithAMessage()
        {
            Connect();
            // Slave 0 is outside 1~247. The read is refused with a message box, and after a pause
            // for any late traffic the log holds no TX at all.
            Get<TextBox>("entSlave").Text = "0";
            // Mono's message box keeps its text in this field.
            string text = WhileModal(() => Get<Button>("btnRead").PerformClick(), f => f.Text + ": " +
                f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f));
            Assert.Equal("参数错误: 从站地址范围 1~247", text);
            Thread.Sleep(300);
            Application.DoEvents();
            Assert.DoesNotContain("TX", Log);
        }
    }
}
