/*
 * Plays the upgrade web site as an HTTP proxy on a free loopback port. Serve answers each request
 * from mFiles by URL path, or with 404 if the path is not there. Before opening the form, each
 * test sets up the local config.ini and the served files. It then passes Proxy() to Gui.Open and
 * checks the config.ini and upgrade.exe that the version check leaves behind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace WinGateway.Tests
{
    /// <summary>
    /// 版本检查：测试自己充当升级网站（代理式请求，请求行带完整网址），网关读写的是当前目录下的文件
    /// </summary>
    public class UpgradeTests : IDisposable
    {
        private static string mRunDir = Environment.CurrentDirectory + "/";
        /// <summary>
        /// Port 0 lets the system pick a free port, which Proxy() reads back after Start.
        /// </summary>
        private TcpListener mSite = new TcpListener(IPAddress.Loopback, 0);
        private Dictionary<string, byte[]> mFiles = new Dictionary<string, byte[]>();
        /// <summary>
        /// A test sets this to spoil the next response, and Serve clears it after one use.
        /// </summary>
        private bool mCutOff;

        public UpgradeTests()
        {
            mSite.Start();
            new Thread(Serve) { IsBackground = true }.Start();
            // Removes files left by earlier tests so each one starts from a known directory.
            File.Delete(mRunDir + "config.ini");
            File.Delete(mRunDir + "upgrade.exe");
        }

        public void Dispose()
        {
            mSite.Stop();
        }

        private string Proxy()
        {
            return "http://127.0.0.1:" + ((IPEndPoint)mSite.LocalEndpoint).Port;
        }

        private void Serve()
        {
            try
            {
                while (true)
                {
                    using (TcpClient client = mSite.AcceptTcpClient())
                    {
                        NetworkStream stream = client.GetStream();
                        StreamReader reader = new StreamReader(stream);
                        // The path is the lookup key, e.g. /pcTools/WinGateway/config.ini.
                        string path = new Uri(reader.ReadLine().Split(' ')[1]).AbsolutePath;
                        // Skips the headers up to the blank line; no request body is read.
                        while (reader.ReadLine().Length > 0) { }
                        byte[] body;
                        string head = mFiles.TryGetValue(path, out body) ? "HTTP/1.1 200 OK" : "HTTP/1.1 404 Not Found";
                        body = body ?? new byte[0];
                        // mCutOff：分块传输在块的中途断开，下载出错
                        byte[] headBytes = Encoding.ASCII.GetBytes(mCutOff
                            ? head + "\r\nTransfer-Encoding: chunked\r\n\r\n" + (2 * body.Length).ToString("x") + "\r\n"
                            : head + "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                        // Only the first response after mCutOff is set is cut off.
                        mCutOff = false;
                        stream.Write(headBytes, 0, headBytes.Length);
                        stream.Write(body, 0, body.Length);
                    }
                }
            }
            catch (SocketException) { }
        }

        private static string Ini(int appVerCode, int upgradeVerCode, string upgradeVerName)
        {
            // For example, Ini(1, 2, "1.1") gives a [VERSION] section with AppVerCode=1,
            // UpgradeVerCode=2, UpgradeVerName=1.1, using \n line ends.
            return "[VERSION]\nAppVerCode=" + appVerCode + "\nUpgradeVerCode=" + upgradeVerCode + "\nUpgradeVerName=" + upgradeVerName + "\n";
        }

        [Fact]
        public void NewerUpgraderIsDownloadedAndRecorded()
        {
            File.WriteAllText(mRunDir + "config.ini", Ini(1, 1, "1.0"));
            mFiles["/pcTools/WinGateway/config.ini"] = Encoding.ASCII.GetBytes(Ini(1, 2, "1.1"));
            mFiles["/pcTools/upgrade/upgrade.exe"] = new byte[] { 0x4D, 0x5A, 1, 2, 3 };
            // The served UpgradeVerCode 2 is higher than the local 1, so the gateway is expected
            // to fetch upgrade.exe and replace the local ini with the served one.
            Gui.Open(Proxy());
            Assert.True(Gui.Pump(() => File.ReadAllText(mRunDir + "config.ini").Contains("UpgradeVerName=1.1")));
            Assert.Equal(Ini(1, 2, "1.1"), File.ReadAllText(mRunDir + "config.ini"));
            Assert.Equal(mFiles["/pcTools/upgrade/upgrade.exe"], File.ReadAllBytes(mRunDir + "upgrade.exe"));
        }

        [Fact]
        public void MissingIniIsTakenFromServerAndFailedDownloadChangesNothing()
        {
            mFiles["/pcTools/WinGateway/config.ini"] = Encoding.ASCII.GetBytes(Ini(1, 1, "1.0"));
            mCutOff = true;
            Gui.Open(Proxy());
            // mCutOff being false proves the request was made. The cut-off download must leave no
            // config.ini behind.
            Assert.False(mCutOff || File.Exists(mRunDir + "config.ini"));
            Gui.Open(Proxy());
            Assert.True(Gui.Pump(() => File.Exists(mRunDir + "config.ini")));
            Assert.Equal(Ini(1, 1, "1.0"), File.ReadAllText(mRunDir + "config.ini"));

            File.WriteAllText(mRunDir + "config.ini", Ini(1, 0, "0.9"));
            // With the default proxy nothing answers, so the local ini with UpgradeVerCode 0 must
            // stay as it is, and no upgrade.exe may appear.
            Gui.Open();
            Assert.Equal(Ini(1, 0, "0.9"), File.ReadAllText(mRunDir + "config.ini"));
            Assert.False(File.Exists(mRunDir + "upgrade.exe"));
        }
    }
}
