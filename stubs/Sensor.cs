/*
 * Stand-in for the stem-flow sensor, a device that cannot be had here: a plain Modbus RTU slave on
 * standard input and output, joined to a pty by stubs/serial-line.sh. It is not the sensor's
 * firmware. It answers as slave 1 (or the slave given as its argument) and stays silent for a frame
 * to another slave or with a bad CRC. It keeps 49 input registers (04) and 47 holding registers
 * (03) with start values taken from the help text; 03 and 04 read them, 06 and 16 write the holding
 * registers, the heartbeat at input 32 counts up on each 04 read, an address outside a table gets
 * exception 02 and any other function code exception 01. A frame ends at a silence on the line,
 * as in RTU.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;

namespace WelvoNex.Stubs
{
    internal static class Sensor
    {
        private static readonly int[] Input = new int[49];
        private static readonly int[] Holding = new int[47];

        private static void Main(string[] args)
        {
            int slave = args.Length > 0 ? int.Parse(args[0]) : 1;
            int[] input = { 2563, 2480, 83, 350, 573, 12, 30, 0, 1234, 1, 0, 56 };
            Array.Copy(input, Input, input.Length);
            int[] rtc = { 26, 12, 15, 10, 30, 0 };
            Array.Copy(rtc, 0, Input, 17, rtc.Length);
            // 33..42: T1, T2, T3 -5, T4 -12, 电压, 电流, R1..R4 (R3 -6)
            int[] raw = { 2563, 2480, 65531, 65524, 1200, 150, 1000, 1002, 65530, 3 };
            Array.Copy(raw, 0, Input, 33, raw.Length);
            Input[46] = 16; Input[47] = 1; Input[48] = 32768;
            int[] holding = { 0, 1, 7, 0, 2, 7, 0, 350, 573, 30, 1, 16, 1, 0 };
            Array.Copy(holding, Holding, holding.Length);
            // 35..46: six zero/full-scale pairs, zeros -1, -9, 4, 0, -1, 0
            int[] calib = { 65535, 6192, 65527, 2843, 4, 6192, 0, 6192, 65535, 2843, 0, 6192 };
            Array.Copy(calib, 0, Holding, 35, calib.Length);

            Stream inp = Console.OpenStandardInput(), outp = Console.OpenStandardOutput();
            var bytes = new BlockingCollection<byte>();
            new Thread(() =>
            {
                int b;
                while ((b = inp.ReadByte()) >= 0) bytes.Add((byte)b);
                bytes.CompleteAdding();
            }) { IsBackground = true }.Start();

            while (!bytes.IsCompleted)
            {
                byte first;
                if (!bytes.TryTake(out first, Timeout.Infinite)) continue;
                var frame = new MemoryStream();
                frame.WriteByte(first);
                byte next;
                while (bytes.TryTake(out next, 20)) frame.WriteByte(next);
                byte[] reply = Answer(frame.ToArray(), slave);
                if (reply != null) { outp.Write(reply, 0, reply.Length); outp.Flush(); }
            }
        }

        private static byte[] Answer(byte[] req, int slave)
        {
            if (req.Length < 4 || req[0] != slave) return null;
            int crc = req[req.Length - 2] | (req[req.Length - 1] << 8);
            if (ModbusCore.Crc16(req, req.Length - 2) != crc) return null;
            int fc = req[1];
            if (fc != 3 && fc != 4 && fc != 6 && fc != 16) return Exception(slave, fc, 1);
            if (req.Length < 8) return Exception(slave, fc, 3);
            int addr = (req[2] << 8) | req[3];
            int n = (req[4] << 8) | req[5];
            if (fc == 6)
            {
                if (addr >= Holding.Length) return Exception(slave, fc, 2);
                Holding[addr] = n;
                return Echo(req);
            }
            if (fc == 16)
            {
                if (n < 1 || addr + n > Holding.Length) return Exception(slave, fc, 2);
                if (req.Length < 9 + 2 * n) return Exception(slave, fc, 3);
                for (int i = 0; i < n; i++) Holding[addr + i] = (req[7 + 2 * i] << 8) | req[8 + 2 * i];
                return Echo(req);
            }
            int[] table = fc == 3 ? Holding : Input;
            if (n < 1 || addr + n > table.Length) return Exception(slave, fc, 2);
            if (fc == 4) Input[32] = (Input[32] + 1) & 0xFFFF;
            var body = new byte[3 + 2 * n];
            body[0] = (byte)slave; body[1] = (byte)fc; body[2] = (byte)(2 * n);
            for (int i = 0; i < n; i++)
            {
                body[3 + 2 * i] = (byte)(table[addr + i] >> 8);
                body[4 + 2 * i] = (byte)table[addr + i];
            }
            return ModbusCore.WithCrc(body);
        }

        private static byte[] Exception(int slave, int fc, int code)
        {
            return ModbusCore.WithCrc(new byte[] { (byte)slave, (byte)(fc | 0x80), (byte)code });
        }

        private static byte[] Echo(byte[] req)
        {
            return ModbusCore.WithCrc(new[] { req[0], req[1], req[2], req[3], req[4], req[5] });
        }
    }
}
