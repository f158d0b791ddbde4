/*
 * Holds the gateway's connection states and the byte layouts of its protocol messages. Each
 * message starts with a two-byte header of version code and message type. The structs are packed
 * and sequential, so marshaling them gives the exact wire bytes, and field order and SizeConst fix
 * the format.
 */
using System.Runtime.InteropServices;

namespace WinGateway
{
    /// <summary>
    /// 与服务器的连接状态
    /// </summary>
    enum TcpState_en
    {
        TCP_UNCONNECTED,
        TCP_CONNECTED,
        TCP_OFFLINE,
        TCP_ONLINE
    }

    /// <summary>
    /// 用户选择连接或断开服务器
    /// </summary>
    enum UserSelect_en
    {
        ConnectServer,
        DisconnectServer
    }

    /// <summary>
    /// 消息类型，服务器应答时置位 0x80
    /// </summary>
    enum MsgType_en : byte
    {
        /// <summary>
        /// For example, a keep-alive reply carries 3 | 0x80 = 0x83.
        /// </summary>
        ONLINE_MSG = 1,
        OFFLINE_MSG = 2,
        KEEPALIVE_MSG = 3,
        GET_DEVPARA_MSG = 4,
        TRANS_ASKDATA_TYPE = 5
    }

    /// <summary>
    /// 消息头
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct MSG_HEAD_ST
    {
        public byte verCode;
        public byte msgType;
    }

    /// <summary>
    /// 透传数据消息
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct MSG_DATA_ST
    {
        public MSG_HEAD_ST head;
        /// <summary>
        /// Marshaled in native byte order, which the tests expect to be little-endian: 2000 goes
        /// out as D0 07.
        /// </summary>
        public ushort dataLen;
        /// <summary>
        /// Fixed at 2000 bytes, so the marshaled struct is 2 + 2 + 2000 = 2004 bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2000)]
        public byte[] data;
    }

    /// <summary>
    /// 上线请求
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct MSG_ONLINE_ST
    {
        public MSG_HEAD_ST head;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] devVer;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
        public byte[] devSN;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
        public byte[] devIp;

        /// <summary>
        /// The arrays get caller-chosen lengths, but their wire sizes stay 8, 20 and 20, so the
        /// request is 50 bytes.
        /// </summary>
        public MSG_ONLINE_ST(byte verCode, int verNameLen, int snLen, int ipLen)
        {
            head.verCode = verCode;
            head.msgType = (byte)MsgType_en.ONLINE_MSG;
            devVer = new byte[verNameLen];
            devSN = new byte[snLen];
            devIp = new byte[ipLen];
        }
    }

    /// <summary>
    /// 心跳请求
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct MSG_KEEP_ALIVE_ST
    {
        /// <summary>
        /// On the wire this is only the two header bytes, e.g. 01 03.
        /// </summary>
        public MSG_HEAD_ST head;
    }

    /// <summary>
    /// 服务器应答
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct MSG_RESP_ST
    {
        public MSG_HEAD_ST head;
        /// <summary>
        /// The reply is three bytes; the tests treat 0 as success and any other value as failure.
        /// </summary>
        public byte errorCode;
    }
}
