/*
 * The tests call Open, drive controls through Find and PerformClick, and use Pump to wait for log
 * or label changes. The server helpers Listen, Accept, Receive and Resp run on the test thread and
 * exchange raw protocol bytes with the gateway. Parallel runs are turned off because all tests
 * share the fixed port 60928, the process-wide default web proxy and files in the working
 * directory.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WinGateway.Tests
{
    /// <summary>
    /// 测试辅助：打开真实窗体，按名字找控件，处理消息直到条件成立；测试自己充当服务器
    /// </summary>
    static class Gui
    {
        /// <summary>
        /// 打开网关窗体，等它一秒后的版本检查经 proxy 下载完（默认无人监听，下载失败）
        /// </summary>
        public static WinGateway Open(string proxy = "http://127.0.0.1:9")
        {
            // This is set before the form is built so that its version check uses the proxy. The
            // setting is process-wide and stays in force for later tests.
            WebRequest.DefaultWebProxy = new WebProxy(proxy);
            WinGateway form = new WinGateway();
            form.Show();
            // The condition is never true, so this always waits the full 1.5 s, just past the
            // one-second delay.
            Pump(() => false, 1500);
            return form;
        }

        public static T Find<T>(Form form, string name) where T : Control
        {
            // The search is recursive through child controls. A missing name throws
            // IndexOutOfRangeException, and a wrong type fails the cast.
            return (T)form.Controls.Find(name, true)[0];
        }

        public static string Log(Form form)
        {
            return Find<TextBox>(form, "logs").Text;
        }

        public static bool Pump(Func<bool> done, int ms = 15000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            // DoEvents lets the form handle its queued messages and timers on this thread while
            // the test waits.
            while (!done() && DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            // done() is checked once more, so a condition met at the deadline still counts.
            return done();
        }

        public static TcpListener Listen()
        {
            TcpListener server = new TcpListener(IPAddress.Loopback, 60928);
            server.Start();
            return server;
        }

        /// <summary>
        /// 接受网关的连接
        /// </summary>
        public static Socket Accept(TcpListener server)
        {
            // The wait is limited to 15 s, so a gateway that never connects fails the test instead
            // of hanging it.
            Task<Socket> accept = server.AcceptSocketAsync();
            Assert.True(accept.Wait(15000));
            // Later Receive calls throw a SocketException after 15 s without data.
            accept.Result.ReceiveTimeout = 15000;
            return accept.Result;
        }

        /// <summary>
        /// 收一条网关发来的消息
        /// </summary>
        public static byte[] Receive(Socket client)
        {
            byte[] buf = new byte[4096];
            // One Receive is taken as one message. After the gateway closes, n is 0 and the result
            // is empty.
            int n = client.Receive(buf);
            Array.Resize(ref buf, n);
            return buf;
        }

        /// <summary>
        /// 服务器应答：msgType 置位 0x80
        /// </summary>
        public static byte[] Resp(MsgType_en type, byte errorCode)
        {
            // For example, Resp(KEEPALIVE_MSG, 0) gives 01 83 00.
            return new byte[] { 1, (byte)((byte)type | 0x80), errorCode };
        }

        /// <summary>
        /// 点“连接”，接受连接，应答上线请求，等网关上线
        /// </summary>
        public static Socket Online(WinGateway form, TcpListener server)
        {
            Find<Button>(form, "btn_connect_server").PerformClick();
            Socket client = Accept(server);
            // Byte 1 of the request is its message type.
            Assert.Equal((byte)MsgType_en.ONLINE_MSG, Receive(client)[1]);
            client.Send(Resp(MsgType_en.ONLINE_MSG, 0));
            Assert.True(Pump(() => Log(form).Contains("网关已上线")));
            return client;
        }

        /// <summary>
        /// 测试结束时断开：客户端线程不会停止
        /// </summary>
        public static void Disconnect(WinGateway form)
        {
            Button connect = Find<Button>(form, "btn_connect_server");
            // The button is clicked only while it shows “断开”, that is, while connected; otherwise
            // the click would connect instead.
            if (connect.Text == "断开")
            {
                connect.PerformClick();
                Pump(() => Find<Label>(form, "server_state").Text == "未连接", 5000);
            }
        }
    }
}
