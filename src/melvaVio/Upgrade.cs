/*
 * Downloads one file over HTTP into a directory given at construction, copying the response in 1
 * KB chunks and returning false instead of throwing on any failure. The directory is a static
 * field, so each new instance replaces it for every instance.
 */
using System.Net;
using System.Windows.Forms;
using System.IO;

namespace melvaVio
{
    class Upgrade
    {
        private static string mRunDir;

        public Upgrade(string runDir)
        {
            mRunDir=runDir;
        }
        
        /// <summary>
        /// 下载文件
        /// </summary>
        /// <param name="url">网址</param>
        /// <param name="downloadFileName">网址内的目标文件名</param>
        /// <param name="saveFileName">保存到当前目录下的文件名</param>
        /// <returns></returns>
        public bool downloadFile(string url, string downloadFileName, string saveFileName)
        {
            byte[] buffer = new byte[1024];
            
            // Plain concatenation with no separator added, so url must end with "/" and runDir
            // with a path separator, e.g. "bin\" + "a.dat" gives "bin\a.dat".
            string URL = url + downloadFileName;
            string filePath = mRunDir + saveFileName;
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(URL);
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (Stream st = response.GetResponseStream())
                using (Stream so = new FileStream(filePath, FileMode.Create))
                {
                    int i = st.Read(buffer, 0, buffer.Length);    //这里是做接收数据读取到buff里面
                    while (i > 0)
                    {
                        // Lets the Windows Forms message loop run between chunks so a download
                        // started on the UI thread keeps the window responsive.
                        Application.DoEvents();
                        so.Write(buffer, 0, i);
                        i = st.Read(buffer, 0, buffer.Length);    //这里是做接收数据读取到buff里面
                    }
                }
                return true;
            }
            catch
            {
                return false;
            }            
        }
    }
}
