/*
 * Drives one full session with the test acting as server. The gateway connects, has one online
 * request rejected and one accepted, sends two keep-alives, goes offline on a keep-alive error and
 * then disconnects. Each instance opens its own form and listener, and Dispose disconnects and
 * stops listening so the next one can bind port 60928.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace WinGateway.Tests
{
    public class ServerTests : IDisposable
    {
        private WinGateway mForm = Gui.Open();
        private TcpListener mServer = Gui.Listen();

        public void Dispose()
        {
            Gui.Disconnect(mForm);
            mServer.Stop();
        }

        private string State()
        {
            return Gui.Find<Label>(mForm, "server_state").Text;
        }

        [Fact]
        public void ConnectGoesOnlineKeepsAliveAndDisconnects()
        {
            Gui.Find<Button>(mForm, "btn_connect_server").PerformClick();
            Socket client = Gui.Accept(mServer);
            byte[] online = Gui.Receive(client);
            Assert.Equal(new byte[] { 1, (byte)MsgType_en.ONLINE_MSG }, new[] { online[0], online[1] });
            // The online request carries the version in bytes 2–9 and the serial number in bytes
            // 10–29, both zero-padded.
            Assert.Equal("1.1", Encoding.ASCII.GetString(online, 2, 8).TrimEnd('\0'));
            Assert.Equal("20161011001", Encoding.ASCII.GetString(online, 10, 20).TrimEnd('\0'));
            Assert.True(Gui.Pump(() => State() == "已连接"));

            // A nonzero error code (7) is logged as a failure, the state stays connected, and the
            // gateway sends another online request.
            client.Send(Gui.Resp(MsgType_en.ONLINE_MSG, 7));
            Assert.True(Gui.Pump(() => Gui.Log(mForm).Contains("网关失败，错误码=7")));
            Assert.Equal("已连接", State());
            Assert.Equal((byte)MsgType_en.ONLINE_MSG, Gui.Receive(client)[1]);
            client.Send(Gui.Resp(MsgType_en.ONLINE_MSG, 0));
            Assert.True(Gui.Pump(() => State() == "已上线" && Gui.Log(mForm).Contains("网关已上线")));

            int onlineAt = Environment.TickCount;
            Assert.Equal(new byte[] { 1, (byte)MsgType_en.KEEPALIVE_MSG }, Gui.Receive(client));
            // The first keep-alive must come 9 to 13 s after going online.
            Assert.InRange(Environment.TickCount - onlineAt, 9000, 13000);
            client.Send(Gui.Resp(MsgType_en.KEEPALIVE_MSG, 0));
            Assert.True(Gui.Pump(() => Gui.Log(mForm).Contains("网关心跳正常")));
            Assert.Equal(new byte[] { 1, (byte)MsgType_en.KEEPALIVE_MSG }, Gui.Receive(client));
            // A keep-alive answered with error 3 sets the state to offline, and the gateway then
            // asks to go online again.
            client.Send(Gui.Resp(MsgType_en.KEEPALIVE_MSG, 3));
            Assert.True(Gui.Pump(() => State() == "离线"));
            Assert.Equal((byte)MsgType_en.ONLINE_MSG, Gui.Receive(client)[1]);

            Gui.Find<Button>(mForm, "btn_connect_server").PerformClick();
            // Clicking the button again closes the socket, so Receive returns 0 at end of stream.
            Assert.Equal(0, client.Receive(new byte[16]));
            Assert.True(Gui.Pump(() => State() == "未连接"));
        }
    }
}
