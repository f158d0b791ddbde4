// 升级程序 upgrade.exe 的替身（stand-in）：真实的升级程序是另一个程序，无法获得。
// 参数为 “网址|程序名|ini|新ini”：等网关退出，从网址下载程序覆盖当前目录下的程序，
// 用新 ini 覆盖 ini，再启动程序。
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace UpgradeStandIn
{
    class Program
    {
        static void Main(string[] args)
        {
            string[] names = args[0].Split('|');
            string runDir = Environment.CurrentDirectory + Path.DirectorySeparatorChar;

            Thread.Sleep(2000);
            if (!new melvaVio.Upgrade(runDir).downloadFile(names[0], names[1], names[1]))
            {
                Console.WriteLine("下载失败：" + names[0] + names[1]);
                return;
            }
            File.Copy(runDir + names[3], runDir + names[2], true);
            Process.Start(runDir + names[1]);
        }
    }
}
