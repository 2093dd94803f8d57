/*
 * Builds Modbus RTU request frames, checks and decodes replies, and shows a fixed reference window
 * for the sensor's registers. Every Build method lays out the slave, the function code and
 * big-endian fields, then hands the body to WithCrc, which appends the CRC-16 that Crc16 computes.
 * ParseResponse runs the same Crc16 over a reply minus its last two bytes and compares the result.
 * Frames and parsed values share no state, so these calls can be made in any order. Hex renders
 * frames as text, FcLabel gives display names for function codes, and HelpForm lays out controls
 * around a fixed text. Program.Main starts the tool with MainForm.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO.Ports;
using System.Windows.Forms;

namespace WelvoNex
{
    /// <summary>Modbus RTU 基础设施：CRC-16、请求帧封包、响应解析。</summary>
    public static class ModbusCore
    {
        /// <summary>
        /// Function codes sent in byte 1 of a request. A reply with bit 0x80 set in this byte is an
        /// exception reply, and ParseResponse checks for it before matching the code.
        /// </summary>
        public const int FC_READ_COILS = 0x01;
        public const int FC_READ_DISCRETE = 0x02;
        public const int FC_READ_HOLDING = 0x03;
        public const int FC_READ_INPUT = 0x04;
        public const int FC_WRITE_COIL = 0x05;
        public const int FC_WRITE_REG = 0x06;
        public const int FC_WRITE_MULTI_COILS = 0x0F;
        public const int FC_WRITE_MULTI_REGS = 0x10;

        /// <summary>
        /// Maps the exception code in byte 2 of an exception reply to a message. ParseResponse
        /// reports codes missing here, such as 0x07, as unknown along with their number.
        /// </summary>
        public static readonly Dictionary<int, string> ExceptionCodes = new Dictionary<int, string>
        {
            {0x01,"非法功能码"},{0x02,"非法数据地址"},{0x03,"非法数据值"},{0x04,"从站设备故障"},
            {0x05,"确认（正在处理）"},{0x06,"从站设备忙"},{0x08,"存储奇偶性差错"},
            {0x0A,"网关路径不可用"},{0x0B,"网关目标设备响应失败"}
        };

        /// <summary>
        /// Computes the Modbus CRC-16 over the first len bytes. It starts at 0xFFFF, XORs each byte
        /// into the low end, then shifts right eight times, XORing in the reflected polynomial
        /// 0xA001 whenever the bit shifted out was 1. Taking len lets ParseResponse check a reply
        /// in place without cutting off its trailing CRC.
        /// </summary>
        public static ushort Crc16(byte[] data, int len)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < len; i++)
            {
                crc ^= data[i];
                for (int j = 0; j < 8; j++)
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
            }
            return crc;
        }

        /// <summary>
        /// Returns a new array two bytes longer than body, with the CRC appended low byte first and
        /// high byte second. This is the order Modbus RTU sends and the order ParseResponse reads
        /// back.
        /// </summary>
        public static byte[] WithCrc(byte[] body)
        {
            ushort c = Crc16(body, body.Length);
            byte[] f = new byte[body.Length + 2];
            Buffer.BlockCopy(body, 0, f, 0, body.Length);
            f[body.Length] = (byte)(c & 0xFF);
            f[body.Length + 1] = (byte)(c >> 8);
            return f;
        }

        /// <summary>
        /// Builds a read request for function codes 01 to 04: slave, fc, then start address and
        /// quantity, both big-endian. For example, slave 1, fc 04, start 0 and quantity 49 give the
        /// body 01 04 00 00 00 31 before the CRC. Only the low 16 bits of start and qty are sent.
        /// </summary>
        public static byte[] BuildRead(int slave, int fc, int start, int qty)
        {
            return WithCrc(new byte[] {
                (byte)slave, (byte)fc,
                (byte)((start >> 8) & 0xFF), (byte)(start & 0xFF),
                (byte)((qty >> 8) & 0xFF), (byte)(qty & 0xFF) });
        }

        /// <summary>
        /// Function 06 writes one 16-bit register, high byte first, using only the low 16 bits of
        /// value. So -9 and 65527 both produce the bytes FF F7.
        /// </summary>
        public static byte[] BuildWriteReg(int slave, int addr, int value)
        {
            return WithCrc(new byte[] {
                (byte)slave, (byte)FC_WRITE_REG,
                (byte)((addr >> 8) & 0xFF), (byte)(addr & 0xFF),
                (byte)((value >> 8) & 0xFF), (byte)(value & 0xFF) });
        }

        /// <summary>
        /// Function 05 encodes on as FF 00 and off as 00 00 in the value field; no other value
        /// pattern is produced.
        /// </summary>
        public static byte[] BuildWriteCoil(int slave, int addr, bool on)
        {
            byte[] body = new byte[6];
            body[0] = (byte)slave;
            body[1] = (byte)FC_WRITE_COIL;
            body[2] = (byte)((addr >> 8) & 0xFF);
            body[3] = (byte)(addr & 0xFF);
            body[4] = on ? (byte)0xFF : (byte)0x00;
            body[5] = 0x00;
            return WithCrc(body);
        }

        /// <summary>
        /// The function 16 body is 7 header bytes (slave, fc, address, quantity, byte count) plus
        /// two big-endian bytes per value. Two values give an 11-byte body with byte count 4. The
        /// byte count is a single byte, so it only holds the true count while values.Length is at
        /// most 127.
        /// </summary>
        public static byte[] BuildWriteMultiRegs(int slave, int addr, int[] values)
        {
            int qty = values.Length;
            byte[] body = new byte[5 + 2 + qty * 2];
            body[0] = (byte)slave;
            body[1] = (byte)FC_WRITE_MULTI_REGS;
            body[2] = (byte)((addr >> 8) & 0xFF);
            body[3] = (byte)(addr & 0xFF);
            body[4] = (byte)((qty >> 8) & 0xFF);
            body[5] = (byte)(qty & 0xFF);
            body[6] = (byte)(qty * 2);
            for (int i = 0; i < qty; i++)
            {
                body[7 + i * 2] = (byte)((values[i] >> 8) & 0xFF);
                body[8 + i * 2] = (byte)(values[i] & 0xFF);
            }
            return WithCrc(body);
        }

        /// <summary>
        /// Function 15 packs values eight to a byte, least significant bit first; any nonzero entry
        /// counts as on, and unused high bits stay 0. Nine values 1,0,1,1,0,0,0,0,1 need (9+7)/8 =
        /// 2 data bytes: bits 0, 2 and 3 give 0x0D, and the ninth value gives 0x01.
        /// </summary>
        public static byte[] BuildWriteMultiCoils(int slave, int addr, int[] values)
        {
            int qty = values.Length;
            int bytes = (qty + 7) / 8;
            byte[] body = new byte[5 + 2 + bytes];
            body[0] = (byte)slave;
            body[1] = (byte)FC_WRITE_MULTI_COILS;
            body[2] = (byte)((addr >> 8) & 0xFF);
            body[3] = (byte)(addr & 0xFF);
            body[4] = (byte)((qty >> 8) & 0xFF);
            body[5] = (byte)(qty & 0xFF);
            body[6] = (byte)bytes;
            for (int b = 0; b < bytes; b++)
            {
                byte v = 0;
                for (int k = 0; k < 8; k++)
                {
                    int idx = b * 8 + k;
                    if (idx < qty && values[idx] != 0) v |= (byte)(1 << k);
                }
                body[7 + b] = v;
            }
            return WithCrc(body);
        }

        /// <summary>解析响应帧（含 CRC 校验）。读返回寄存器/位列表；写返回 true。</summary>
        public static bool ParseResponse(byte[] raw, int fc, out List<int> values, out string err)
        {
            // Both outputs are reset first. On any failure values stays null and err holds the
            // reason; on success err stays null.
            values = null; err = null;
            // Five bytes is the shortest frame with a slave, a function code, one data byte and a
            // CRC. This check also guarantees raw[2] exists for the exception branch below.
            if (raw == null || raw.Length < 5)
            { err = "帧长度错误"; return false; }

            // The received CRC is stored low byte first, so the last byte supplies the high half.
            ushort got = (ushort)(raw[raw.Length - 2] | (raw[raw.Length - 1] << 8));
            ushort calc = Crc16(raw, raw.Length - 2);
            if (got != calc) { err = "CRC 校验失败"; return false; }

            int code = raw[1];
            // An exception reply echoes the function code with bit 0x80 set and carries its code
            // in byte 2. It is checked before the function-code match, because 0x83 would
            // otherwise be reported as a plain mismatch.
            if ((code & 0x80) != 0)
            {
                int ec = raw[2];
                string t = ExceptionCodes.ContainsKey(ec) ? ExceptionCodes[ec] : ("未知异常码 " + ec);
                err = "设备异常响应：" + t + "（码 " + ec + "）"; return false;
            }
            // A valid frame for a different function than the one requested is rejected rather
            // than decoded with the wrong layout.
            if (code != fc) { err = "功能码不匹配（期望 " + fc + "，收到 " + code + "）"; return false; }

            values = new List<int>();
            // Bit replies are unpacked eight bits per data byte, least significant bit first. The
            // list length is therefore always a multiple of 8 and can exceed the quantity
            // requested, so callers must ignore trailing padding bits.
            if (fc == FC_READ_COILS || fc == FC_READ_DISCRETE)
            {
                int n = raw[2];
                for (int i = 0; i < n; i++)
                {
                    byte b = raw[3 + i];
                    for (int k = 0; k < 8; k++) values.Add((b >> k) & 1);
                }
                return true;
            }
            // Register replies give a byte count n followed by big-endian 16-bit words, so n = 4
            // with 00 64 01 2C yields 100 and 300. An odd trailing byte is dropped by the i + 1 <
            // n test, and values come back unsigned, 0 to 65535.
            if (fc == FC_READ_HOLDING || fc == FC_READ_INPUT)
            {
                int n = raw[2];
                for (int i = 0; i + 1 < n; i += 2)
                    values.Add((raw[3 + i] << 8) | raw[4 + i]);
                return true;
            }
            // Write echoes carry no data, so success here returns an empty list.
            if (fc == FC_WRITE_COIL || fc == FC_WRITE_REG || fc == FC_WRITE_MULTI_COILS || fc == FC_WRITE_MULTI_REGS)
                return true;

            // Reached only for a function code outside the eight defined above.
            err = "无法解析的响应"; return false;
        }

        /// <summary>
        /// Labels show the function code in decimal, so 0x0F and 0x10 appear as 15 and 16. Unknown
        /// codes fall back to their bare decimal number.
        /// </summary>
        public static string FcLabel(int fc)
        {
            switch (fc)
            {
                case FC_READ_COILS: return "01 读线圈";
                case FC_READ_DISCRETE: return "02 读离散输入";
                case FC_READ_HOLDING: return "03 读保持寄存器";
                case FC_READ_INPUT: return "04 读输入寄存器";
                case FC_WRITE_COIL: return "05 写单个线圈";
                case FC_WRITE_REG: return "06 写单个寄存器";
                case FC_WRITE_MULTI_COILS: return "15 写多个线圈";
                case FC_WRITE_MULTI_REGS: return "16 写多个寄存器";
                default: return fc.ToString();
            }
        }

        /// <summary>
        /// Formats bytes as uppercase two-digit hex separated by single spaces, for example 01 03
        /// 00 00. An empty array gives an empty string.
        /// </summary>
        public static string Hex(byte[] data)
        {
            var sb = new System.Text.StringBuilder(data.Length * 3);
            for (int i = 0; i < data.Length; i++)
            {
                if (i > 0) sb.Append(' ');
                sb.Append(data[i].ToString("X2"));
            }
            return sb.ToString();
        }
    }

    /// <summary>程序入口：创建主窗口并运行消息循环。</summary>
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }

    /// <summary>使用说明窗口。</summary>
    internal class HelpForm : Form
    {
        private static readonly Color C_BRAND = Color.FromArgb(0x10, 0x66, 0x3A);
        private static readonly Color C_GREEN = Color.FromArgb(0x3E, 0x84, 0x42);
        private static readonly Color C_BG = Color.FromArgb(0xF3, 0xF7, 0xF1);

        /// <summary>
        /// Controls are added fill-first: the text box, then the bottom and top panels. Windows
        /// Forms docks the most recently added control first, so both panels claim their edges and
        /// the text box fills the space between them.
        /// </summary>
        public HelpForm(Icon appIcon)
        {
            Text = "使用说明 — 示例仪器 茎流传感器调试工具 V1.0";
            ClientSize = new Size(720, 720);
            StartPosition = FormStartPosition.CenterParent;
            BackColor = C_BG;
            Font = new Font("Microsoft YaHei", 9f);
            // A null icon keeps the form's default icon.
            if (appIcon != null) Icon = appIcon;

            // Word wrap is off so each row of the reference tables stays on a single line.
            var rtb = new RichTextBox
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                BorderStyle = BorderStyle.None,
                BackColor = Color.White,
                Font = new Font("Microsoft YaHei", 9.5f),
                ScrollBars = RichTextBoxScrollBars.Vertical,
                DetectUrls = false,
                WordWrap = false,
                Padding = new Padding(10, 10, 10, 10)
            };
            rtb.Text = Content;
            Controls.Add(rtb);

            var bottom = new Panel { Dock = DockStyle.Bottom, Height = 46, BackColor = C_BG };
            var closeBtn = new Button
            {
                Text = "关闭", Left = 600, Top = 8, Width = 90, Height = 27,
                FlatStyle = FlatStyle.Flat, BackColor = C_GREEN, ForeColor = Color.White,
                Font = new Font("Microsoft YaHei", 9f, FontStyle.Bold)
            };
            closeBtn.FlatAppearance.BorderSize = 1;
            closeBtn.Click += (s, e) => Close();
            bottom.Controls.Add(closeBtn);
            Controls.Add(bottom);

            var brand = new Panel { Dock = DockStyle.Top, Height = 42, BackColor = C_BRAND };
            var brandLbl = new Label
            {
                Text = "使用说明", ForeColor = Color.White, BackColor = C_BRAND,
                Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(12, 0, 0, 0), Font = new Font("Microsoft YaHei", 11f, FontStyle.Bold)
            };
            brand.Controls.Add(brandLbl);
            Controls.Add(brand);
        }

        /// <summary>
        /// Verbatim string, shown exactly as typed. Its 03 table lists address 0 as the 808 unlock
        /// and addresses 35~46 as the six zero/full-scale pairs that CalibForm reads and writes.
        /// </summary>
        private const string Content =
@"示例仪器 · 茎流传感器调试工具 V1.0
══════════════════════════════════════════════════

【软件功能】
本工具用于调试茎流传感器（树干液流/热扩散法）：
  · 04 读输入寄存器（实时测量值，只读）：加热温度、参考温度、温差、
    T1~T4、电压、电流、R1~R4、心跳等
  · 03 读/写保持寄存器（参数配置，可读写）：串口地址波特率、最大温差、
    系数、半径、计算标志、ADC配置字、滤波系数、DA值、零点/满度修正
  · 周期轮询、多种数据显示格式、通信帧日志
  · 调试标定页：6 组零点/满度修正寄存器读写

【快速上手】
  1. USB转RS485线连接设备，选择串口端口，默认 9600 8N1；
  2. 点【连接设备】，状态变为“● 已连接”；
  3. 读取设置：从站1、功能码04、起始0、数量49，点【读取一次】或【开始轮询】；
  4. 右表自动同时读取03保持寄存器（地址0~46）；
  5. 写操作：选06/16功能码、填03区地址和值，点【写入】。

【04 输入寄存器（只读）速查】
  地址  名称            说明
  ─────────────────────────────────────
   0    加热温度        T1 传感器温度放大值
   1    参考温度        T2 参考端温度
   2    温差            当前温差（放大后）
   3    最大温差        上电后记录的最大温差
   4    系数            计算系数
   5    spd            液流速率相关
   6    半径            树干半径
   7/8  f高/f低        滤波器参数
   9    计算标志        1=正在计算
  11    小时累计        小时累计液流量
  17~22 年/月/日/时/分/秒  RTC时钟
  32    心跳            心跳计数
  33    T1             加热端温度原始值
  34    T2             参考端温度原始值
  35    T3             温差正（有符号）
  36    T4             温差负（有符号）
  37    电压            电源电压（有符号）
  38    电流            加热电流
  39    R1             电阻1
  40    R2             电阻2
  41    R3             电阻3（有符号）
  42    R4             电阻4（有符号）
  46    ADC配置字       16=默认
  47    滤波系数        1=默认
  48    AD输出值        ADC原始输出

【03 保持寄存器（可读写）速查】
  地址  名称            说明
  ─────────────────────────────────────
   0    参考参数        写808解锁标定
   1    串口1地址       从站地址
   2    串口1波特率     7=9600
   4    串口2地址
   5    串口2波特率
   7    最大温差(0.0)   如350
   8    系数            如573
   9    半径mm          如30
  10    计算标志        1=启用计算
  11    ADC配置字       如16
  12    滤波系数        如1
  13    DA值            DAC输出
  35~36 通道1 零点/满度
  37~38 通道2 零点/满度
  39~40 通道3 零点/满度
  41~42 通道4 零点/满度
  43~44 电流 零点/满度
  45~46 电压 零点/满度

【调试标定页】
  主界面左侧“调试标定”按钮进入：
  · 先点“解锁”（03区地址0 写808），再改零点/满度
  · 零点修正 = 有符号整数（如 -1、-9、4）
  · 满度修正 = 寄存器整数（如 6192、2843）
  · 改值后点“写入选中行”或“全部写入”

【故障提示】
  · 打不开串口：端口被占用或驱动未装
  · 设备无响应：波特率/校验/从站地址不匹配
  · CRC失败：重试即可（软件自动跳帧重同步）
";
    }
}
