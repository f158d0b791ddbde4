// 网关服务器的替身（stand-in）：真实服务器无法获得。
// 监听 127.0.0.1:60928，应答网关的上线与心跳请求（错误码 0），以十六进制打印网关发来的透传数据，
// 并把标准输入的每一行作为一条透传数据消息发给网关。
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace WinGateway
{
    class GatewayServer
    {
        private static taldeRen.Common mCommon = new taldeRen.Common();
        private static Socket mGateway;

        static void Main()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 60928);
            listener.Start();
            new Thread(SendLines) { IsBackground = true }.Start();
            Console.WriteLine("等待网关连接 127.0.0.1:60928 ...");
            while (true)
            {
                mGateway = listener.AcceptSocket();
                Console.WriteLine("网关已连接");
                byte[] recvBuf = new byte[4096];
                int n;
                try
                {
                    while ((n = mGateway.Receive(recvBuf)) > 0)
                    {
                        HandleMsg(recvBuf, n);
                    }
                }
                catch (SocketException) { }
                mGateway.Close();
                Console.WriteLine("网关已断开");
            }
        }

        private static void HandleMsg(byte[] recvBuf, int recvLen)
        {
            MSG_RESP_ST msg = (MSG_RESP_ST)mCommon.COM_BytesToStruct(recvBuf, recvLen, typeof(MSG_RESP_ST));
            switch ((MsgType_en)msg.head.msgType)
            {
                case MsgType_en.ONLINE_MSG:
                case MsgType_en.KEEPALIVE_MSG:
                    Console.WriteLine((MsgType_en)msg.head.msgType + "：" + mCommon.COM_Bytes2String(recvBuf, recvLen));
                    msg.head.msgType |= 0x80;
                    msg.errorCode = 0;
                    mGateway.Send(mCommon.COM_StructToBytes(msg));
                    break;
                case MsgType_en.TRANS_ASKDATA_TYPE:
                    Console.WriteLine("透传数据：" + mCommon.COM_Bytes2String(recvBuf, recvLen));
                    break;
            }
        }

        private static void SendLines()
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                MSG_DATA_ST msg = new MSG_DATA_ST();
                msg.head.verCode = 1;
                msg.head.msgType = (byte)MsgType_en.TRANS_ASKDATA_TYPE;
                msg.data = new byte[2000];
                try
                {
                    msg.dataLen = (ushort)Encoding.UTF8.GetBytes(line, 0, line.Length, msg.data, 0);
                    mGateway.Send(mCommon.COM_StructToBytes(msg), 4 + msg.dataLen, SocketFlags.None);
                }
                catch (Exception err)
                {
                    Console.WriteLine("发送失败，" + err.Message);
                }
            }
        }
    }
}
