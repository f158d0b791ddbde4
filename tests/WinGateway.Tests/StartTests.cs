/*
 * Checks what the form shows at start-up, and the Common helpers for checksums, hex log text and
 * converting structs to bytes and back.
 */
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace WinGateway.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartShowsTitleLogSerialNumberAddressAndState()
        {
            WinGateway form = Gui.Open();
            Assert.Equal("Windows网关  V1.1", form.Text);
            // Only the first log line is checked: a bracketed prefix, then the start message.
            Assert.EndsWith("]: 网关启动...", Gui.Log(form).Split('\r')[0]);
            Assert.Equal("20161011001", Gui.Find<Label>(form, "gw_sn").Text);
            Assert.Equal("127.0.0.1", Gui.Find<TextBox>(form, "server_addr").Text);
            Assert.Equal("未连接", Gui.Find<Label>(form, "server_state").Text);
        }

        [Fact]
        public void CrcHexTextAndStructBytesRoundTrip()
        {
            taldeRen.Common common = new taldeRen.Common();
            // The checksum over ASCII “123456789”, offset 0, length 9, must be 0x29B1.
            Assert.Equal(0x29B1, common.COM_Crc16(Encoding.ASCII.GetBytes("123456789"), 0, 9));

            MSG_DATA_ST msg = new MSG_DATA_ST();
            msg.head.verCode = 1;
            msg.head.msgType = (byte)MsgType_en.TRANS_ASKDATA_TYPE;
            msg.dataLen = 0x0102;
            msg.data = new byte[2000];
            msg.data[0] = 0xAB;
            msg.data[1999] = 0xCD;
            byte[] bytes = common.COM_StructToBytes(msg);
            // The whole struct is marshaled: two header bytes, a two-byte length and all 2000 data
            // bytes.
            Assert.Equal(2 + 2 + 2000, bytes.Length);
            // Only the first 5 bytes are printed, as lowercase hex each followed by a space.
            // dataLen 0x0102 shows as 02 01, low byte first.
            Assert.Equal("RX: 01 05 02 01 ab ", common.COM_Bytes2String(bytes, 5));

            MSG_DATA_ST back = (MSG_DATA_ST)common.COM_BytesToStruct(bytes, bytes.Length, typeof(MSG_DATA_ST));
            Assert.Equal(msg.head.msgType, back.head.msgType);
            Assert.Equal(msg.dataLen, back.dataLen);
            Assert.Equal(msg.data, back.data);

            // Converting only 5 bytes still gives a full 2000-byte data array, with zeros after
            // the given bytes.
            MSG_DATA_ST shortMsg = (MSG_DATA_ST)common.COM_BytesToStruct(new byte[] { 1, 5, 1, 0, 0xEE }, 5, typeof(MSG_DATA_ST));
            byte[] expected = new byte[2000];
            expected[0] = 0xEE;
            Assert.Equal(expected, shortMsg.data);
        }
    }
}
