/*
 * Helpers for byte-level data: a 16-bit checksum over part of a buffer, a hex dump of received
 * bytes, and conversions between marshalled structures and byte arrays through a temporary
 * unmanaged block sized by Marshal.SizeOf.
 */
using System;

using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
 

namespace taldeRen
{
    class Common
    {
        /// <summary>
        /// CRC16校验，不保证与其他类型的CRC16算法结果一致！
        /// </summary>
        /// <param name="pBuf">待校验块</param>
        /// <param name="startPos">起始偏移</param>
        /// <param name="len">长度</param>
        /// <returns></returns>
        public UInt16 COM_Crc16(byte[] pBuf, int startPos, int len)
        {
            UInt16 crc;
            int p = startPos;
            crc = 0xFFFF;
            // With len 0 the initial 0xFFFF is returned; p is not checked, so startPos + len past
            // the array end throws.
            while (len-- > 0)
            {
                // Swaps high and low bytes, then the data byte is folded into the low byte; the
                // UInt16 casts below drop bits shifted past 16.
                crc = (UInt16)((crc >> 8) | (crc << 8));
                crc ^= pBuf[p++];
                crc = (UInt16)(crc ^ ((crc & 255) >> 4));
                crc = (UInt16)(crc ^ (crc << 12));
                crc = (UInt16)(crc ^ ((crc & 255) << 5));
            }
            return crc;
        }

        /// <summary>
        /// 字节数组转换为字符串
        /// </summary>
        /// <param name="data">待转换的字节数组</param>
        /// <param name="length">字节数组的真实长度</param>
        /// <returns></returns>
        public string COM_Bytes2String(byte[] data, int length)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder(length * 2);
            int i = 0;
            for (; i < length; i++)
            {
                // Two lowercase hex digits and a space per byte, so {0x0A, 0xFF} with length 2
                // yields "RX: 0a ff " with a trailing space.
                sb.AppendFormat("{0:x2} ", data[i]);
            }
            return string.Format("RX: {0}", sb);
        }

        /// <summary>
        /// 结构体转换为字节数组
        /// </summary>
        /// <param name="stObj"></param>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public int COM_StructToBytes(object stObj, byte[] bytes)
        {
            int size = Marshal.SizeOf(stObj);
            IntPtr buffer = Marshal.AllocHGlobal(size);
            Marshal.StructureToPtr(stObj, buffer, false);
            // bytes must hold at least size bytes or Marshal.Copy throws; the returned size tells
            // how many leading bytes were filled.
            Marshal.Copy(buffer, bytes, 0, size);
            Marshal.FreeHGlobal(buffer);
            return size;
        }
        public byte[] COM_StructToBytes(object stObj)
        {
            int size = Marshal.SizeOf(stObj);
            byte[] bytes = new byte[size];
            IntPtr buffer = Marshal.AllocHGlobal(size);
            Marshal.StructureToPtr(stObj, buffer, false);
            Marshal.Copy(buffer, bytes, 0, size);
            Marshal.FreeHGlobal(buffer);
            return bytes;
        }
        /// <summary>
        /// 字节数组转换为结构体
        /// </summary>
        /// <param name="bytes">待转换的字节数组</param>
        /// <param name="byteCnt">实际有效数据长度，通常指该数组前面的字节</param>
        /// <param name="type">目标结构体的类型</param>
        /// <returns></returns>
        public object COM_BytesToStruct(byte[] bytes, int byteCnt, Type type)
        {
            int size = Marshal.SizeOf(type);
            byte[] whole = new byte[size];
            // whole starts zeroed, so size 8 with byteCnt 5 copies 5 bytes and leaves the last 3
            // zero; input beyond size is ignored.
            Array.Copy(bytes, whole, Math.Min(size, byteCnt));

            IntPtr buffer = Marshal.AllocHGlobal(size);
            Marshal.Copy(whole, 0, buffer, size);
            object stObj = Marshal.PtrToStructure(buffer, type);
            Marshal.FreeHGlobal(buffer);
            return stObj;
        }

    }
}
