/*
 * xUnit builds a new instance for each test. The constructor links a pty pair, opens the form and
 * takes the device end, and the field initializer starts listening as the server. Tests open the
 * gateway's port, write on one side and read on the other, and go online through Gui.Online when
 * the server side is needed. They wait until the gateway's port holds every written byte, then
 * call serialPort1_DataReceived directly instead of waiting for the event. Dispose releases the
 * port, socat and the listener, so the next instance can reuse the link paths and port 60928.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace WinGateway.Tests
{
    /// <summary>
    /// 设备线路是 socat 造的一对伪终端：网关打开 gw 端，测试在 dev 端充当设备（需 LD_PRELOAD stubs/serial）
    /// </summary>
    public class SerialTests : IDisposable
    {
        private static string mDir = Path.Combine(Path.GetTempPath(), "wingateway-pty");
        private static string mGatewayEnd = mDir + "/gw";
        private static string mDeviceEnd = mDir + "/dev";
        private Process mSocat;
        private WinGateway mForm;
        private SerialPort mDevice;
        /// <summary>
        /// Listening begins before the constructor body runs, so the gateway finds a server
        /// whenever a test goes online.
        /// </summary>
        private TcpListener mServer = Gui.Listen();

        public SerialTests()
        {
            Directory.CreateDirectory(mDir);
            // Both ends are raw with echo off, so bytes cross unchanged and nothing is echoed
            // back.
            mSocat = Process.Start("socat", "pty,raw,echo=0,link=" + mGatewayEnd + " pty,raw,echo=0,link=" + mDeviceEnd);
            // socat creates the link files after it starts; opening them before they exist would
            // fail.
            Assert.True(Gui.Pump(() => File.Exists(mGatewayEnd) && File.Exists(mDeviceEnd), 5000));
            mForm = Gui.Open();
            mDevice = new SerialPort(mDeviceEnd);
            // Reads on the device end throw TimeoutException after 5 s instead of blocking.
            mDevice.ReadTimeout = 5000;
            mDevice.Open();
        }

        public void Dispose()
        {
            // Gui.Disconnect is needed because the gateway's client thread does not stop by
            // itself.
            Gui.Disconnect(mForm);
            mForm.Uart_Close();
            mDevice.Close();
            mSocat.Kill();
            mServer.Stop();
        }

        private ComboBox Combo(string name)
        {
            return Gui.Find<ComboBox>(mForm, name);
        }

        private SerialPort GatewayPort()
        {
            // Reads the form's private serialPort1 by reflection to check settings and pending
            // bytes that the UI does not show.
            return (SerialPort)typeof(WinGateway).GetField("serialPort1", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(mForm);
        }

        private void OpenPort()
        {
            // The link path is typed as the combo box text, not picked from its list.
            Combo("com_name").Text = mGatewayEnd;
            Gui.Find<Button>(mForm, "btn_open_com").PerformClick();
            Assert.True(mForm.Uart_IsOpen());
        }

        [Fact]
        public void OpenAppliesChosenSettingsAndCloseEnablesFields()
        {
            Combo("com_stopbits").SelectedItem = "0";
            // SerialPort rejects StopBits.None, and Uart_Open is expected to report that by
            // returning false, not by throwing.
            Assert.False(mForm.Uart_Open(mGatewayEnd));

            Combo("com_baud").Text = "115200";
            Combo("com_databits").SelectedItem = "7";
            Combo("com_parity").SelectedItem = "Even";
            Combo("com_stopbits").SelectedItem = "2";
            OpenPort();
            Button open = Gui.Find<Button>(mForm, "btn_open_com");
            Assert.Equal("关闭串口", open.Text);
            Assert.False(Combo("com_baud").Enabled || Combo("com_name").Enabled || Combo("com_stopbits").Enabled);
            // 伪终端的内核总是报 cs8 -parenb，数据位与校验位从端口对象上看
            string stty = Process.Start(new ProcessStartInfo("stty", "-a -F " + mGatewayEnd) { RedirectStandardOutput = true, UseShellExecute = false }).StandardOutput.ReadToEnd();
            Assert.Contains("speed 115200 baud", stty);
            Assert.Contains(" cstopb", stty);
            Assert.Equal(7, GatewayPort().DataBits);
            Assert.Equal(Parity.Even, GatewayPort().Parity);

            // A second click on the same button closes the port and re-enables the setting fields.
            open.PerformClick();
            Assert.Equal("打开串口", open.Text);
            Assert.False(mForm.Uart_IsOpen());
            Assert.True(Combo("com_baud").Enabled && Combo("com_name").Enabled && Combo("com_stopbits").Enabled);
        }

        [Fact]
        public void ServerDataIsWrittenToThePort()
        {
            OpenPort();
            using (Socket client = Gui.Online(mForm, mServer))
            {
                // A data message with dataLen 3 (03 00, low byte first) and three payload bytes.
                client.Send(new byte[] { 1, (byte)MsgType_en.TRANS_ASKDATA_TYPE, 3, 0, 0x10, 0x20, 0x30 });
                byte[] got = new byte[3];
                // The pty may deliver the bytes in pieces, so reading continues until all three
                // arrive.
                for (int n = 0; n < 3; )
                {
                    n += mDevice.Read(got, n, 3 - n);
                }
                Assert.Equal(new byte[] { 0x10, 0x20, 0x30 }, got);
                Gui.Pump(() => false, 300);
                // After the wait nothing more may arrive, so the gateway writes only dataLen
                // bytes, not the whole 2000-byte array.
                Assert.Equal(0, mDevice.BytesToRead);
                Assert.Contains("Tx to 485：RX: 10 20 30", Gui.Log(mForm));
            }
        }

        [Fact]
        public void PortDataGoesToServerOnlyWhenConnected()
        {
            OpenPort();
            mDevice.Write(new byte[] { 0x01, 0x02 }, 0, 2);
            Assert.True(Gui.Pump(() => GatewayPort().BytesToRead == 2, 5000));
            // With no server connection, the pending bytes are read but must not be forwarded.
            mForm.serialPort1_DataReceived(null, null);
            Assert.DoesNotContain("UART TO TCP", Gui.Log(mForm));

            using (Socket client = Gui.Online(mForm, mServer))
            {
                mDevice.Write(new byte[] { 0xAA, 0xBB, 0xCC }, 0, 3);
                Assert.True(Gui.Pump(() => GatewayPort().BytesToRead == 3, 5000));
                mForm.serialPort1_DataReceived(null, null);
                // Expected bytes: header 01 05, length 03 00, then the payload.
                Assert.Equal(new byte[] { 1, (byte)MsgType_en.TRANS_ASKDATA_TYPE, 3, 0, 0xAA, 0xBB, 0xCC }, Gui.Receive(client));

                // 超过一条消息 2000 字节的数据分两条发出
                byte[] burst = Enumerable.Range(0, 2040).Select(i => (byte)i).ToArray();
                mDevice.Write(burst, 0, burst.Length);
                Assert.True(Gui.Pump(() => GatewayPort().BytesToRead == burst.Length, 5000));
                mForm.serialPort1_DataReceived(null, null);
                // 2040 bytes give one message of 4 + 2000 (length D0 07) and one of 4 + 40 (length
                // 28 00).
                byte[] got = new byte[4 + 2000 + 4 + 40];
                for (int n = 0; n < got.Length; )
                {
                    // TCP may split or join the two messages, so bytes are collected until the
                    // full total arrives.
                    n += client.Receive(got, n, got.Length - n, SocketFlags.None);
                }
                byte[] expected = new byte[] { 1, (byte)MsgType_en.TRANS_ASKDATA_TYPE, 0xD0, 0x07 }.Concat(burst.Take(2000))
                    .Concat(new byte[] { 1, (byte)MsgType_en.TRANS_ASKDATA_TYPE, 40, 0 }).Concat(burst.Skip(2000)).ToArray();
                Assert.Equal(expected, got);
            }
        }
    }
}
