/*
 * Checks the frame builders and the response parser in ModbusCore against fixed byte sequences,
 * where each frame ends in its CRC with the low byte first. The builders' output is compared
 * whole. The parser gets good, short, corrupt, exception and wrong-function frames, and both its
 * values and its error text are checked.
 */
using System.Collections.Generic;
using Xunit;

namespace WelvoNex.Tests
{
    public class ModbusCoreTests
    {
        /// <summary>
        /// Casts each int to a byte, keeping only its low 8 bits, so frames can be written as hex
        /// literals.
        /// </summary>
        private static byte[] B(params int[] v)
        {
            var b = new byte[v.Length];
            for (int i = 0; i < v.Length; i++) b[i] = (byte)v[i];
            return b;
        }

        [Fact]
        public void ReadRequestsCarryBigEndianFieldsAndCrc()
        {
            Assert.Equal(B(0x01, 0x03, 0x00, 0x00, 0x00, 0x01, 0x84, 0x0A), ModbusCore.BuildRead(1, 3, 0, 1));
            Assert.Equal(B(0x01, 0x01, 0x00, 0x13, 0x00, 0x25, 0x0C, 0x14), ModbusCore.BuildRead(1, 1, 0x13, 0x25));
            Assert.Equal(B(0x01, 0x02, 0x00, 0xC4, 0x00, 0x16, 0xB8, 0x39), ModbusCore.BuildRead(1, 2, 0xC4, 0x16));
            // 49 registers is 00 31, the same request the main window sends.
            Assert.Equal(B(0x01, 0x04, 0x00, 0x00, 0x00, 0x31, 0x31, 0xDE), ModbusCore.BuildRead(1, 4, 0, 49));
        }

        [Fact]
        public void WriteRequestsEncodeCoilsRegistersAndNegativeValues()
        {
            // A coil is switched on with FF 00 and off with 00 00.
            Assert.Equal(B(0x11, 0x05, 0x00, 0xAC, 0xFF, 0x00, 0x4E, 0x8B), ModbusCore.BuildWriteCoil(0x11, 0xAC, true));
            Assert.Equal(B(0x11, 0x05, 0x00, 0xAC, 0x00, 0x00, 0x0F, 0x7B), ModbusCore.BuildWriteCoil(0x11, 0xAC, false));
            // -9 goes out as its 16-bit two's complement, FF F7.
            Assert.Equal(B(0x01, 0x06, 0x00, 0x23, 0xFF, 0xF7, 0x78, 0x76), ModbusCore.BuildWriteReg(1, 0x23, -9));
            // Nine coils pack low bit first: 1,0,1,1,0,0,0,0 gives 0x0D, the ninth coil gives
            // 0x01, and 02 is the byte count.
            Assert.Equal(B(0x01, 0x0F, 0x00, 0x13, 0x00, 0x09, 0x02, 0x0D, 0x01, 0x22, 0x8F),
                ModbusCore.BuildWriteMultiCoils(1, 0x13, new[] { 1, 0, 1, 1, 0, 0, 0, 0, 1 }));
            // 65527 is FF F7 and 6192 is 18 30, with 04 as the byte count.
            Assert.Equal(B(0x01, 0x10, 0x00, 0x23, 0x00, 0x02, 0x04, 0xFF, 0xF7, 0x18, 0x30, 0x3A, 0x50),
                ModbusCore.BuildWriteMultiRegs(1, 0x23, new[] { 65527, 6192 }));
        }

        [Fact]
        public void ParseResponseRejectsShortCorruptExceptionAndMismatchedFrames()
        {
            List<int> values; string err;
            Assert.False(ModbusCore.ParseResponse(B(0x01, 0x03, 0x84, 0x0A), 3, out values, out err));
            Assert.Equal("帧长度错误", err);
            // This is the good read used below, but with the last CRC byte A2 instead of A1.
            Assert.False(ModbusCore.ParseResponse(B(0x01, 0x03, 0x04, 0x00, 0x64, 0x01, 0x2C, 0xBB, 0xA2), 3, out values, out err));
            Assert.Equal("CRC 校验失败", err);
            // 0x83 is function 3 with the 0x80 exception bit set. Code 2 has its own message,
            // while code 7 falls back to the unknown-code text.
            Assert.False(ModbusCore.ParseResponse(B(0x01, 0x83, 0x02, 0xC0, 0xF1), 3, out values, out err));
            Assert.Equal("设备异常响应：非法数据地址（码 2）", err);
            Assert.False(ModbusCore.ParseResponse(B(0x01, 0x83, 0x07, 0x00, 0xF2), 3, out values, out err));
            Assert.Equal("设备异常响应：未知异常码 7（码 7）", err);
            Assert.False(ModbusCore.ParseResponse(B(0x01, 0x04, 0x02, 0x00, 0x01, 0x78, 0xF0), 3, out values, out err));
            Assert.Equal("功能码不匹配（期望 3，收到 4）", err);
            // After a failed parse, values comes back null.
            Assert.Null(values);
        }

        [Fact]
        public void ParseResponseDecodesCoilsRegistersAndWriteEchoes()
        {
            List<int> values; string err;
            // 0x0D and 0x81 unpack low bit first, and all 16 bits of the two bytes are returned.
            Assert.True(ModbusCore.ParseResponse(B(0x01, 0x01, 0x02, 0x0D, 0x81, 0x7D, 0x0C), 1, out values, out err));
            Assert.Equal(new[] { 1, 0, 1, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0, 1 }, values);
            // 0x0064 is 100 and 0x012C is 300.
            Assert.True(ModbusCore.ParseResponse(B(0x01, 0x03, 0x04, 0x00, 0x64, 0x01, 0x2C, 0xBB, 0xA1), 3, out values, out err));
            Assert.Equal(new[] { 100, 300 }, values);
            // A 06 echo carries no values, so the list is empty rather than null, and err stays
            // null.
            Assert.True(ModbusCore.ParseResponse(B(0x01, 0x06, 0x00, 0x23, 0xFF, 0xF7, 0x78, 0x76), 6, out values, out err));
            Assert.Empty(values);
            Assert.Null(err);
        }
    }
}
