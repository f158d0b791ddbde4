/*
 * A Windows Forms gateway that bridges a serial port and a TCP server. Bytes arriving on the
 * serial port are wrapped into data messages and sent over the socket, and data messages from the
 * server are unwrapped and written back to the serial port. A background thread drives the TCP
 * side as a state machine (connect, online request, keepalive, receive). It is gated by the user's
 * connect choice and by TickCount-based intervals. The serial DataReceived event runs on its own
 * thread and shares mClientSocket, mTcpState and mMsgData with it, and both threads reach the UI
 * only through BeginInvoke. Closing the window hides it to the tray, and a one-shot timer compares
 * version codes in local and downloaded INI files to offer an upgrade.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Timers;
using System.Net.Sockets;
using System.Net;

namespace WinGateway
{
    /// <summary>
    /// Registered as a message filter in notify_Init, so PreFilterMessage sees messages from the
    /// application's message loop before they are dispatched.
    /// </summary>
    public class WinGateway : Form, IMessageFilter
    {
        private const string TITLE_NAME = "Windows网关  V";
        private const string SW_VER_NAME = "1.1";

        private const string INI_VER_SECTION = "VERSION";
        private const string APP_VERCODE_KEY = "AppVerCode";
        private const string UPGRADE_VERCODE_KEY = "UpgradeVerCode";
        private const string UPGRADE_VERNAME_KEY = "UpgradeVerName";

        /// <summary>
        /// Working directory at startup with a trailing backslash. Every INI, upgrade-tool and
        /// download path is built by concatenating onto it, so these paths depend on where the
        /// process was launched from.
        /// </summary>
        private static string mRunDir = System.Environment.CurrentDirectory + '\\';
        private static string mUpgradeExeUrl = "http://site.lormero.com/pcTools/upgrade/";
        private static string mAppUrl = "http://site.lormero.com/pcTools/WinGateway/";
        private static string mUpgradeName = "upgrade.exe";
        private static string mAppName = "WinGateway.exe";
        private static string mIniName = "config.ini";
        private static string mRemoteIniName = "config_.ini";

        /// <summary>
        /// Also set as serialPort1's ReadBufferSize in InitializeComponent. mUartBuf is allocated
        /// with this length, but serialPort1_DataReceived fills at most MSG_DATA_LEN bytes of it
        /// before sending.
        /// </summary>
        public static int UART_BUF_LEN = 2048;
        /// <summary>
        /// Accumulation buffer for serial bytes, written on the serial event thread and handed to
        /// Tcp_SendUartData.
        /// </summary>
        public byte[] mUartBuf;

        /// <summary>
        /// Written into every outgoing header; replies carrying any other version are ignored by
        /// Tcp_HandleRecvMsg.
        /// </summary>
        private static byte MSG_VERSION_CODE = 1;

        /// <summary>
        /// These three lengths are passed to the MSG_ONLINE_ST constructor for the IP,
        /// serial-number and version-name fields of the online message.
        /// </summary>
        private static int MSG_DEV_IP_LEN = 20;
        private static int MSG_SERIAL_NUM_LEN = 20;
        private static int MSG_VER_NAME_LEN = 8;
        /// <summary>
        /// Maximum payload per data message: it is both the serial chunk size and the length of the
        /// mMsgData.data array.
        /// </summary>
        private static int MSG_DATA_LEN = 2000;
        /// <summary>
        /// Set in msgType of server responses; Tcp_HandleRecvMsg clears it so a response maps back
        /// to its request type, e.g. 0x81 becomes 0x01.
        /// </summary>
        private static byte MSG_RESP_MASK = 0x80;

        /// <summary>
        /// The four values are milliseconds compared against differences of Environment.TickCount:
        /// reconnect spacing, online-request retry spacing, keepalive spacing, and silence allowed
        /// before the link is dropped.
        /// </summary>
        private static int TCP_CONNECT_INTERVAL = 10000;
        private static int TCP_ONLINE_INTERVAL = 10000;
        private static int TCP_KEEPALIVE_INTERVAL = 10000;
        private static int TCP_LOST_TIME = 30000;

        private static int SERVER_TCP_LISTEN_PORT = 60928;
        /// <summary>
        /// Default shown in the address box. Replaced by the user's validated address on Connect
        /// and read by Tcp_ConnectServer on the client thread.
        /// </summary>
        private static string mServerAddr = "127.0.0.1";

        private System.Windows.Forms.Timer timerCheckVer;
        public System.Windows.Forms.NotifyIcon notifyIcon1;
        private System.Windows.Forms.Button btn_exit;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.Label server_state;
        private System.Windows.Forms.TextBox server_addr;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label gw_sn;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Button btn_connect_server;
        private System.Windows.Forms.Button btn_clear_log;
        private System.Windows.Forms.TextBox logs;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.ComboBox com_name;
        private System.Windows.Forms.Label label_com;
        private System.IO.Ports.SerialPort serialPort1;
        private System.Windows.Forms.ComboBox com_stopbits;
        private System.Windows.Forms.ComboBox com_parity;
        private System.Windows.Forms.ComboBox com_databits;
        private System.Windows.Forms.ComboBox com_baud;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.Button btn_open_com;
        private System.Windows.Forms.Button btn_refresh_com;

        private System.ComponentModel.IContainer components = null;

        private string mGatewaySn;
        /// <summary>
        /// Reused for every outgoing data message and filled from the serial event thread in
        /// Tcp_SendUartData.
        /// </summary>
        private MSG_DATA_ST mMsgData;

        /// <summary>
        /// Used for every struct/byte conversion and for formatting message bytes into log text.
        /// </summary>
        private taldeRen.Common mCommon;
        private Socket mClientSocket;
        /// <summary>
        /// Written by the client thread, including inside Tcp_HandleRecvMsg. It is read by the
        /// serial thread in Tcp_SendUartData and by Tcp_ShowState on the UI thread.
        /// </summary>
        private TcpState_en mTcpState;
        /// <summary>
        /// Set by the UI thread in btn_connect_server_Click and polled by Tcp_ClientThread on each
        /// pass to choose between running the protocol and disconnecting.
        /// </summary>
        private UserSelect_en mUserSelect;
        /// <summary>
        /// TickCount of the last reply received, or of the last connect or disconnect. Keepalives
        /// wait on it, and Tcp_RecvData drops the link when it is older than TCP_LOST_TIME.
        /// </summary>
        private int mLastCommunicate;
        private int mLastConnectTime;
        private int mLastOnlineTime;
        private int mLastKeepAliveTime;

        /// <summary>
        /// Built with the run directory and used only by timerCheckVer_Tick to fetch the remote INI
        /// and the upgrade tool.
        /// </summary>
        melvaVio.Upgrade mUpgrade = new melvaVio.Upgrade(mRunDir);

        /// <summary>
        /// The order matters. Controls must exist before notify_Init, Uart_Init and Tcp_Init touch
        /// them, and Tcp_Init starts the client thread last, after the labels and address box are
        /// filled.
        /// </summary>
        public WinGateway()
        {
            InitializeComponent();

            this.Text = TITLE_NAME + SW_VER_NAME;

            notify_Init();

            Uart_Init();

            AppendLog("网关启动...");
            Tcp_Init();
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                // 0x02000000 is WS_EX_COMPOSITED, which makes Windows double-buffer painting of
                // the form and its child controls to reduce flicker.
                cp.ExStyle |= 0x02000000;
                return cp;
            }
        }

        /// <summary>
        /// Only UserClosing is intercepted: the close is cancelled and the window moves to the
        /// tray. Other close reasons pass through unchanged.
        /// </summary>
        private void WinGateway_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                this.WindowState = FormWindowState.Minimized;
                this.notifyIcon1.Visible = true;
                this.Hide();
            }
        }

        private void btn_exit_Click(object sender, EventArgs e)
        {
            appExit();
        }

        private void appExit()
        {
            AppendLog("网关退出...");
            // If the FormClosing handler cancels this Close, the Dispose and Application.Exit
            // calls after it still end the application.
            this.Close();
            this.Dispose(true);
            Application.Exit();
        }

        public delegate void AppendLogDelegate(string log);
        /// <summary>
        /// Callable from any thread. Off the UI thread it queues itself with BeginInvoke and
        /// returns at once, so the serial and socket threads never wait on the UI.
        /// </summary>
        public void AppendLog(string log)
        {
            if (this.InvokeRequired)
            {
                AppendLogDelegate d = new AppendLogDelegate(AppendLog);
                this.BeginInvoke(d, log);
            }
            else
            {
                string fullLog = "[" + System.DateTime.Now.ToString() + "]: " + log + "\r\n";
                this.logs.Text += fullLog;
                this.logs.SelectionStart = logs.TextLength;
                this.logs.ScrollToCaret();
                // The check runs after appending. Once the text reaches 32,000 characters, the
                // whole log, including the line just added, is cleared rather than trimmed.
                if (this.logs.TextLength >= 32 * 1000)
                {
                    this.logs.Clear();
                }
            }
        }

        private void btn_clear_log_Click(object sender, EventArgs e)
        {
            if (this.logs.TextLength > 0)
            {
                this.logs.Clear();
            }
        }

        /// <summary>
        /// The button caption holds the toggle state. The handler only flips mUserSelect; the
        /// client thread performs the actual connect or disconnect on its next pass.
        /// </summary>
        private void btn_connect_server_Click(object sender, EventArgs e)
        {
            if (this.btn_connect_server.Text.Equals("连接"))
            {
                if (!IsIP(this.server_addr.Text))
                {
                    MessageBox.Show("不是正确的ip地址", "提示", MessageBoxButtons.OK);
                }
                else
                {
                    mServerAddr = this.server_addr.Text;
                    mUserSelect = UserSelect_en.ConnectServer;
                    this.server_addr.Enabled = false;
                    this.btn_connect_server.Text = "断开";
                }
            }
            else
            {
                mUserSelect = UserSelect_en.DisconnectServer;
                this.server_addr.Enabled = true;
                this.btn_connect_server.Text = "连接";
            }
         }

        static bool IsIP(string ip)
        {
            return System.Text.RegularExpressions.Regex.IsMatch(ip, @"^((2[0-4]\d|25[0-5]|[01]?\d\d?)\.){3}(2[0-4]\d|25[0-5]|[01]?\d\d?)$");
        }

        private void server_addr_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Keeps typed input to digits, backspace (char 8) and dots. The IsIP check on Connect
            // still validates the whole text.
            if (!(char.IsNumber(e.KeyChar) || e.KeyChar == 8 || e.KeyChar == '.'))
            {
                e.Handled = true;
            }
        }

        private void btn_refresh_com_Click(object sender, EventArgs e)
        {
            Uart_Refresh();
        }

        /// <summary>
        /// The settings boxes are disabled while the port is open, so they keep matching the port's
        /// actual configuration.
        /// </summary>
        private void btn_open_com_Click(object sender, EventArgs e)
        {
            if (this.btn_open_com.Text.Equals("打开串口"))
            {
                if (!Uart_Open(this.com_name.Text))
                {
                    MessageBox.Show("打开串口失败", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    this.btn_open_com.Text = "关闭串口";
                    this.btn_refresh_com.Enabled = false;
                    this.com_name.Enabled = false;
                    this.com_baud.Enabled = false;
                    this.com_databits.Enabled = false;
                    this.com_parity.Enabled = false;
                    this.com_stopbits.Enabled = false;
                }
            }
            else
            {
                Uart_Close();
                this.btn_open_com.Text = "打开串口";
                this.btn_refresh_com.Enabled = true;
                this.com_name.Enabled = true;
                this.com_baud.Enabled = true;
                this.com_databits.Enabled = true;
                this.com_parity.Enabled = true;
                this.com_stopbits.Enabled = true;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Besides building the controls, this enables the version timer at 1 s and wires
        /// serialPort1's buffer size and DataReceived handler. All of these are live as soon as the
        /// constructor returns.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(WinGateway));
            this.timerCheckVer = new System.Windows.Forms.Timer(this.components);
            this.notifyIcon1 = new System.Windows.Forms.NotifyIcon(this.components);
            this.serialPort1 = new System.IO.Ports.SerialPort(this.components);
            this.btn_exit = new System.Windows.Forms.Button();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.btn_connect_server = new System.Windows.Forms.Button();
            this.server_state = new System.Windows.Forms.Label();
            this.server_addr = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.btn_refresh_com = new System.Windows.Forms.Button();
            this.btn_open_com = new System.Windows.Forms.Button();
            this.com_baud = new System.Windows.Forms.ComboBox();
            this.label6 = new System.Windows.Forms.Label();
            this.com_stopbits = new System.Windows.Forms.ComboBox();
            this.com_parity = new System.Windows.Forms.ComboBox();
            this.com_databits = new System.Windows.Forms.ComboBox();
            this.label5 = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.com_name = new System.Windows.Forms.ComboBox();
            this.label_com = new System.Windows.Forms.Label();
            this.gw_sn = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.btn_clear_log = new System.Windows.Forms.Button();
            this.logs = new System.Windows.Forms.TextBox();
            this.groupBox1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.SuspendLayout();
            // 
            // timerCheckVer
            // 
            this.timerCheckVer.Enabled = true;
            this.timerCheckVer.Interval = 1000;
            this.timerCheckVer.Tick += new System.EventHandler(this.timerCheckVer_Tick);
            // 
            // notifyIcon1
            // 
            this.notifyIcon1.Icon = ((System.Drawing.Icon)(resources.GetObject("notifyIcon1.Icon")));
            this.notifyIcon1.Text = "双击打开";
            this.notifyIcon1.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.notifyIcon1_MouseDoubleClick);
            // 
            // btn_exit
            // 
            this.btn_exit.Location = new System.Drawing.Point(631, 12);
            this.btn_exit.Name = "btn_exit";
            this.btn_exit.Size = new System.Drawing.Size(75, 39);
            this.btn_exit.TabIndex = 0;
            this.btn_exit.Text = "退出";
            this.btn_exit.UseVisualStyleBackColor = true;
            this.btn_exit.Click += new System.EventHandler(this.btn_exit_Click);
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.btn_connect_server);
            this.groupBox1.Controls.Add(this.server_state);
            this.groupBox1.Controls.Add(this.server_addr);
            this.groupBox1.Controls.Add(this.label1);
            this.groupBox1.Location = new System.Drawing.Point(12, 57);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(338, 164);
            this.groupBox1.TabIndex = 1;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "连接服务器";
            // 
            // btn_connect_server
            // 
            this.btn_connect_server.Location = new System.Drawing.Point(249, 98);
            this.btn_connect_server.Name = "btn_connect_server";
            this.btn_connect_server.Size = new System.Drawing.Size(62, 34);
            this.btn_connect_server.TabIndex = 6;
            this.btn_connect_server.Text = "连接";
            this.btn_connect_server.UseVisualStyleBackColor = true;
            this.btn_connect_server.Click += new System.EventHandler(this.btn_connect_server_Click);
            // 
            // server_state
            // 
            this.server_state.Font = new System.Drawing.Font("微软雅黑", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.server_state.ForeColor = System.Drawing.Color.LimeGreen;
            this.server_state.Location = new System.Drawing.Point(65, 51);
            this.server_state.Name = "server_state";
            this.server_state.Size = new System.Drawing.Size(170, 32);
            this.server_state.TabIndex = 4;
            this.server_state.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // server_addr
            // 
            this.server_addr.Font = new System.Drawing.Font("微软雅黑", 10.5F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.server_addr.Location = new System.Drawing.Point(64, 102);
            this.server_addr.MaxLength = 20;
            this.server_addr.Name = "server_addr";
            this.server_addr.Size = new System.Drawing.Size(167, 26);
            this.server_addr.TabIndex = 1;
            this.server_addr.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.server_addr_KeyPress);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(16, 105);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(44, 17);
            this.label1.TabIndex = 0;
            this.label1.Text = "地址：";
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.btn_refresh_com);
            this.groupBox2.Controls.Add(this.btn_open_com);
            this.groupBox2.Controls.Add(this.com_baud);
            this.groupBox2.Controls.Add(this.label6);
            this.groupBox2.Controls.Add(this.com_stopbits);
            this.groupBox2.Controls.Add(this.com_parity);
            this.groupBox2.Controls.Add(this.com_databits);
            this.groupBox2.Controls.Add(this.label5);
            this.groupBox2.Controls.Add(this.label4);
            this.groupBox2.Controls.Add(this.label3);
            this.groupBox2.Controls.Add(this.com_name);
            this.groupBox2.Controls.Add(this.label_com);
            this.groupBox2.Location = new System.Drawing.Point(368, 57);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(338, 164);
            this.groupBox2.TabIndex = 2;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "连接设备";
            // 
            // btn_refresh_com
            // 
            this.btn_refresh_com.Location = new System.Drawing.Point(226, 79);
            this.btn_refresh_com.Name = "btn_refresh_com";
            this.btn_refresh_com.Size = new System.Drawing.Size(75, 31);
            this.btn_refresh_com.TabIndex = 22;
            this.btn_refresh_com.Text = "刷新串口";
            this.btn_refresh_com.UseVisualStyleBackColor = true;
            this.btn_refresh_com.Click += new System.EventHandler(this.btn_refresh_com_Click);
            // 
            // btn_open_com
            // 
            this.btn_open_com.Location = new System.Drawing.Point(226, 119);
            this.btn_open_com.Name = "btn_open_com";
            this.btn_open_com.Size = new System.Drawing.Size(75, 31);
            this.btn_open_com.TabIndex = 21;
            this.btn_open_com.Text = "打开串口";
            this.btn_open_com.UseVisualStyleBackColor = true;
            this.btn_open_com.Click += new System.EventHandler(this.btn_open_com_Click);
            // 
            // com_baud
            // 
            this.com_baud.DropDownHeight = 102;
            this.com_baud.Font = new System.Drawing.Font("微软雅黑", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.com_baud.FormattingEnabled = true;
            this.com_baud.IntegralHeight = false;
            this.com_baud.Items.AddRange(new object[] {
            "1200",
            "2400",
            "4800",
            "9600",
            "14400",
            "19200",
            "38400",
            "56000",
            "57600",
            "115200"});
            this.com_baud.Location = new System.Drawing.Point(101, 47);
            this.com_baud.MaxDropDownItems = 6;
            this.com_baud.MaxLength = 8;
            this.com_baud.Name = "com_baud";
            this.com_baud.Size = new System.Drawing.Size(87, 25);
            this.com_baud.TabIndex = 20;
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(42, 51);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(56, 17);
            this.label6.TabIndex = 19;
            this.label6.Text = "波特率：";
            // 
            // com_stopbits
            // 
            this.com_stopbits.DropDownHeight = 102;
            this.com_stopbits.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.com_stopbits.Font = new System.Drawing.Font("微软雅黑", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.com_stopbits.FormattingEnabled = true;
            this.com_stopbits.IntegralHeight = false;
            this.com_stopbits.Items.AddRange(new object[] {
            "0",
            "1",
            "2"});
            this.com_stopbits.Location = new System.Drawing.Point(101, 131);
            this.com_stopbits.MaxDropDownItems = 6;
            this.com_stopbits.Name = "com_stopbits";
            this.com_stopbits.Size = new System.Drawing.Size(87, 25);
            this.com_stopbits.TabIndex = 18;
            // 
            // com_parity
            // 
            this.com_parity.DropDownHeight = 102;
            this.com_parity.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.com_parity.Font = new System.Drawing.Font("微软雅黑", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.com_parity.FormattingEnabled = true;
            this.com_parity.IntegralHeight = false;
            this.com_parity.Items.AddRange(new object[] {
            "None",
            "Odd",
            "Even"});
            this.com_parity.Location = new System.Drawing.Point(101, 103);
            this.com_parity.MaxDropDownItems = 6;
            this.com_parity.Name = "com_parity";
            this.com_parity.Size = new System.Drawing.Size(87, 25);
            this.com_parity.TabIndex = 17;
            // 
            // com_databits
            // 
            this.com_databits.DropDownHeight = 102;
            this.com_databits.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.com_databits.Font = new System.Drawing.Font("微软雅黑", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.com_databits.FormattingEnabled = true;
            this.com_databits.IntegralHeight = false;
            this.com_databits.Items.AddRange(new object[] {
            "5",
            "6",
            "7",
            "8"});
            this.com_databits.Location = new System.Drawing.Point(101, 75);
            this.com_databits.MaxDropDownItems = 6;
            this.com_databits.Name = "com_databits";
            this.com_databits.Size = new System.Drawing.Size(87, 25);
            this.com_databits.TabIndex = 16;
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(42, 135);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(56, 17);
            this.label5.TabIndex = 15;
            this.label5.Text = "停止位：";
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(42, 107);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(56, 17);
            this.label4.TabIndex = 14;
            this.label4.Text = "校验位：";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(42, 79);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(56, 17);
            this.label3.TabIndex = 13;
            this.label3.Text = "数据位：";
            // 
            // com_name
            // 
            this.com_name.DropDownHeight = 102;
            this.com_name.Font = new System.Drawing.Font("微软雅黑", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.com_name.FormattingEnabled = true;
            this.com_name.IntegralHeight = false;
            this.com_name.Location = new System.Drawing.Point(101, 19);
            this.com_name.MaxDropDownItems = 6;
            this.com_name.Name = "com_name";
            this.com_name.Size = new System.Drawing.Size(87, 25);
            this.com_name.TabIndex = 11;
            // 
            // label_com
            // 
            this.label_com.AutoSize = true;
            this.label_com.Location = new System.Drawing.Point(42, 23);
            this.label_com.Name = "label_com";
            this.label_com.Size = new System.Drawing.Size(56, 17);
            this.label_com.TabIndex = 12;
            this.label_com.Text = "串口号：";
            // 
            // gw_sn
            // 
            this.gw_sn.Location = new System.Drawing.Point(98, 17);
            this.gw_sn.Name = "gw_sn";
            this.gw_sn.Size = new System.Drawing.Size(195, 17);
            this.gw_sn.TabIndex = 3;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(28, 17);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(56, 17);
            this.label2.TabIndex = 6;
            this.label2.Text = "序列号：";
            // 
            // btn_clear_log
            // 
            this.btn_clear_log.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btn_clear_log.Location = new System.Drawing.Point(631, 417);
            this.btn_clear_log.Name = "btn_clear_log";
            this.btn_clear_log.Size = new System.Drawing.Size(75, 31);
            this.btn_clear_log.TabIndex = 8;
            this.btn_clear_log.Text = "清除记录";
            this.btn_clear_log.UseVisualStyleBackColor = true;
            this.btn_clear_log.Click += new System.EventHandler(this.btn_clear_log_Click);
            // 
            // logs
            // 
            this.logs.AcceptsReturn = true;
            this.logs.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.logs.Location = new System.Drawing.Point(12, 228);
            this.logs.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.logs.Multiline = true;
            this.logs.Name = "logs";
            this.logs.ReadOnly = true;
            this.logs.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.logs.Size = new System.Drawing.Size(613, 220);
            this.logs.TabIndex = 7;
            // 
            // serialPort1
            //
            serialPort1.ReadBufferSize = UART_BUF_LEN;
            this.serialPort1.DataReceived += new SerialDataReceivedEventHandler(serialPort1_DataReceived);
            // 
            // WinGateway
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 17F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(718, 461);
            this.Controls.Add(this.btn_clear_log);
            this.Controls.Add(this.logs);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.gw_sn);
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.btn_exit);
            this.Font = new System.Drawing.Font("微软雅黑", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.MaximizeBox = false;
            this.Name = "WinGateway";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Windows网关";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.WinGateway_FormClosing);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #region 托盘控制程序

        public bool PreFilterMessage(ref Message msg)
        {
            // Returning true swallows message 0xb0b0 for the whole application loop. If the window
            // is minimized it is also restored from the tray; otherwise nothing else happens.
            if (msg.Msg == 0xb0b0)
            {
                if (this.WindowState == FormWindowState.Minimized)
                {
                    notifyIcon1.Visible = false;
                    this.Show();
                    this.WindowState = FormWindowState.Normal;
                    this.Focus();
                }
                return true;
            }
            return false;
        }

        public void notify_Show(object sender, EventArgs e)
        {
            //正常情况下为最小化窗体
            if (this.WindowState == FormWindowState.Minimized)
            {
                notifyIcon1.Visible = false;
                this.Show();
                this.WindowState = FormWindowState.Normal;
                this.Focus();
            }
        }

        public void notify_Exit(object sender, EventArgs e)
        {
            appExit();
        }

        /// <summary>
        /// Exit is marked as the default tray menu item. Double-clicking the icon is handled
        /// separately by notifyIcon1_MouseDoubleClick.
        /// </summary>
        private void notify_Init()
        {
            Application.AddMessageFilter(this);
            MenuItem[] mnuItemArry = new MenuItem[]
                {
                    new MenuItem(),
                    new MenuItem()
                };
            mnuItemArry[0].Text = " 打 开";
            mnuItemArry[0].Click += new System.EventHandler(this.notify_Show);
            mnuItemArry[1].Text = " 退 出";
            mnuItemArry[1].DefaultItem = true;
            mnuItemArry[1].Click += new System.EventHandler(this.notify_Exit);
            ContextMenu notifyIconMenu = new ContextMenu(mnuItemArry);
            this.notifyIcon1.ContextMenu = notifyIconMenu;
        }

        /// <summary>
        /// Unlike notify_Show, this restores the window without checking WindowState.
        /// </summary>
        private void notifyIcon1_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            notifyIcon1.Visible = false;
            this.Show();
            this.WindowState = FormWindowState.Normal;
            this.Focus();
        }

        #endregion

        #region 固件升级

        private void StartUpgradeProcess()
        {
            // The download URL, app file name and both INI names are joined with '|' into one
            // argument string for the upgrade executable. The app then exits so that executable
            // can replace it.
            string upgradeArgs = mAppUrl + '|' + mAppName + '|' + mIniName + '|' + mRemoteIniName;
            System.Diagnostics.Process.Start(mRunDir + mUpgradeName, upgradeArgs);
            appExit();
        }

        private void timerCheckVer_Tick(object sender, EventArgs e)
        {
            int localUpgradeVerCode, remoteUpgradeVerCode;
            int localAppVerCode, remoteAppVerCode;

            // Stopping first makes this a one-shot check about a second after startup. It also
            // keeps the modal prompt below from being re-entered by later ticks.
            timerCheckVer.Stop();

            if (mUpgrade.downloadFile(mAppUrl, mIniName, mRemoteIniName))
            {
                if (!File.Exists(mRunDir + mIniName))
                {
                    // On a first run with no local INI, the downloaded copy becomes the local one,
                    // so both version codes match and no upgrade is offered.
                    File.Copy(mRunDir + mRemoteIniName, mRunDir + mIniName, true);
                }

                localUpgradeVerCode = readIntValue(INI_VER_SECTION, UPGRADE_VERCODE_KEY, mRunDir + mIniName);
                remoteUpgradeVerCode = readIntValue(INI_VER_SECTION, UPGRADE_VERCODE_KEY, mRunDir + mRemoteIniName);
                if (localUpgradeVerCode < remoteUpgradeVerCode)
                {
                    if (mUpgrade.downloadFile(mUpgradeExeUrl, mUpgradeName, mUpgradeName))
                    {
                        // The local upgrade-tool code and name are updated only after the tool
                        // downloads successfully, so a failed download is retried on the next
                        // start.
                        writeIntValue(INI_VER_SECTION, UPGRADE_VERCODE_KEY, remoteUpgradeVerCode, mRunDir + mIniName);
                        writeStringValue(INI_VER_SECTION, UPGRADE_VERNAME_KEY, readStringValue(INI_VER_SECTION, UPGRADE_VERNAME_KEY, mRunDir + mRemoteIniName), mRunDir + mIniName);
                    }
                }

                // The local app version code is not changed here, so if the user declines, the
                // same prompt appears on the next start.
                localAppVerCode = readIntValue(INI_VER_SECTION, APP_VERCODE_KEY, mRunDir + mIniName);
                remoteAppVerCode = readIntValue(INI_VER_SECTION, APP_VERCODE_KEY, mRunDir + mRemoteIniName);
                if (localAppVerCode < remoteAppVerCode)
                {
                    if (DialogResult.Yes == MessageBox.Show("发现新版本，是否立即升级？", "询问", MessageBoxButtons.YesNo, MessageBoxIcon.Question))
                    {
                        this.StartUpgradeProcess();
                    }
                }
            }
        }

        [DllImport("kernel32")]
        private static extern long WritePrivateProfileString(string section, string key, string val, string filePath);
        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key, string defVal, StringBuilder retVal, int size, string filePath);
        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key, string defVal, Byte[] retVal, int size, string filePath); 

        private int readIntValue(string section, string key, string filePath)
        {
            // A missing key yields the empty default, and int.Parse then throws FormatException.
            // Values longer than 19 characters are cut by the 20-character buffer.
            StringBuilder temp = new StringBuilder(20);
            GetPrivateProfileString(section, key, "", temp, 20, filePath);
            return int.Parse(temp.ToString());
        }

        private void writeIntValue(string section, string key, int value, string filePath)
        {
            WritePrivateProfileString(section, key, value.ToString(), filePath);
        }

        private string readStringValue(string section, string key, string filePath)
        {
            StringBuilder temp = new StringBuilder(20);
            GetPrivateProfileString(section, key, "", temp, 20, filePath);
            return temp.ToString();
        }

        private void writeStringValue(string section, string key, string value, string filePath)
        {
            WritePrivateProfileString(section, key, value, filePath);
        }

        #endregion

        #region 串口相关部分

        private void Uart_Init()
        {
            mUartBuf = new byte[UART_BUF_LEN];
            Uart_Refresh();

            // These indices select 9600 baud, 8 data bits, no parity and one stop bit from the
            // item lists built in InitializeComponent.
            com_baud.SelectedIndex = 3;
            com_databits.SelectedIndex = 3;
            com_parity.SelectedIndex = 0;
            com_stopbits.SelectedIndex = 1;
        }

        private void Uart_AddItem(string addItem, string[] existPorts)
        {
            // Despite the flag name, an item is added only when it appears among the system's port
            // names.
            bool add = false;
            foreach (string existItem in existPorts)
            {
                if (existItem.Equals(addItem))
                {
                    add = true;
                    break;
                }
            }
            if (add)
            {
                com_name.Items.Add(addItem);
            }
        }

        private void Uart_Refresh()
        {
            string[] existPorts = SerialPort.GetPortNames();
            com_name.Items.Clear();
            // Probing COM1 to COM255 in order lists present ports numerically, so COM2 comes
            // before COM10. Ports named outside that pattern are left out.
            for (int i = 1; i <= 255; i++)
            {
                Uart_AddItem("COM" + i.ToString(), existPorts);
            }
            if (com_name.Items.Count > 0)
            {
                com_name.SelectedIndex = 0;
            }
            else
            {
                com_name.SelectedIndex = -1;
            }
        }

        public bool Uart_Open(string comName)
        {
            if (comName.Length == 0) return false;
            // Asking for the already-open port returns true without applying changed settings.
            if (serialPort1.IsOpen && serialPort1.PortName.Equals(comName)) return true;
            if (serialPort1.IsOpen)
            {
                try
                {
                    serialPort1.Close();
                }
                catch { }
            }
            serialPort1.PortName = comName;
            try
            {
                serialPort1.BaudRate = int.Parse(com_baud.Text);
                serialPort1.DataBits = int.Parse(com_databits.Text);
                // Parity and StopBits are cast from the combo indices, which line up with the enum
                // values None/Odd/Even and None/One/Two. Any exception raised while applying them
                // or opening is swallowed and shows only as a false return.
                serialPort1.Parity = (Parity)com_parity.SelectedIndex;
                serialPort1.StopBits = (StopBits)com_stopbits.SelectedIndex;
                serialPort1.Open();
            }
            catch { }
            return serialPort1.IsOpen;
        }

        public bool Uart_Close()
        {
            if (serialPort1.IsOpen)
            {
                try
                {
                    serialPort1.Close();
                }
                catch
                { }
            }
            return true;
        }

        /// <summary>
        /// Runs on the SerialPort event thread. Reads are accumulated in mUartBuf, with a 10 ms
        /// sleep after each to let more bytes arrive, until a read finds nothing. Example: 2500
        /// bytes arriving together are read as 2000 and sent, then the remaining 500 are read and
        /// sent after the loop ends.
        /// </summary>
        public void serialPort1_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            int offset = 0, count = 0, n;
            do
            {
                if (offset == MSG_DATA_LEN)
                {
                    Tcp_SendUartData(mUartBuf, offset);
                    offset = 0;
                }
                // n is capped at MSG_DATA_LEN - offset, so offset never exceeds 2000 and the
                // length test below holds for every successful read.
                n = Math.Min(serialPort1.BytesToRead, MSG_DATA_LEN - offset);
                if (n == 0) break;
                byte[] rcvBuf = new byte[n];
                count = serialPort1.Read(rcvBuf, 0, n);
                if (count > 0 && offset + count < (UART_BUF_LEN))
                {
                    Array.Copy(rcvBuf, 0, mUartBuf, offset, count);
                    offset += count;
                    Thread.Sleep(10);
                }
            } while (count > 0);

            if (offset > 0)
            {
                Tcp_SendUartData(mUartBuf, offset);
            }
        }

        public bool Uart_IsOpen()
        {
            return serialPort1.IsOpen;
        }

        public void Uart_Write(byte[] data, int length)
        {
            // A zero length and a closed port are both no-ops; write failures are logged and not
            // rethrown.
            if (length == 0) return;
            try
            {
                if (serialPort1.IsOpen)
                {
                    serialPort1.Write(data, 0, length);
                }
            }
            catch (Exception err)
            {
                AppendLog("写串口失败，" + err.Message);
            }
        }
        #endregion

        #region 与服务器相关部分
        private void Tcp_Init()
        {
            mMsgData = new MSG_DATA_ST();
            mMsgData.data = new byte[MSG_DATA_LEN];
            mCommon = new taldeRen.Common();

            mGatewaySn = "20161011001";
            gw_sn.Text = mGatewaySn;

            server_addr.Text = mServerAddr;
            server_state.Text = "未连接";
            
            mTcpState = TcpState_en.TCP_UNCONNECTED;
            mUserSelect = UserSelect_en.DisconnectServer;

            // A background thread, so it does not keep the process alive after Application.Exit.
            // It starts with DisconnectServer selected and idles until the user connects.
            mConnectThread = new Thread(new ThreadStart(this.Tcp_ClientThread));
            mConnectThread.IsBackground = true;
            mConnectThread.Start();
        }

        private Thread mConnectThread = null;

        /// <summary>
        /// 状态标签跟随 mTcpState
        /// </summary>
        private void Tcp_ShowState()
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new MethodInvoker(Tcp_ShowState));
            }
            else
            {
                // Indexed by the numeric value of mTcpState, so this order must follow
                // TcpState_en's declared order.
                string[] stateNames = { "未连接", "已连接", "离线", "已上线" };
                server_state.Text = stateNames[(int)mTcpState];
            }
        }

        public void Tcp_SendUartData(byte[] data, int dataLen)
        {
            if(dataLen <= 0) return;
            // Serial data is dropped while unconnected, but it is sent in every other state,
            // including before the online reply.
            if(mTcpState == TcpState_en.TCP_UNCONNECTED ) return;

            mMsgData.head.verCode = MSG_VERSION_CODE;
            mMsgData.head.msgType = (byte)MsgType_en.TRANS_ASKDATA_TYPE;
            mMsgData.dataLen = (ushort)dataLen;
            Array.Copy(data, mMsgData.data, dataLen);

            // Only the header, the length field and dataLen payload bytes of the marshalled struct
            // are sent. Example: with a 2-byte header and a 2-byte length field, 100 data bytes
            // give sendLen 104.
            int sendLen = Marshal.SizeOf(mMsgData.head) + Marshal.SizeOf(mMsgData.dataLen) + dataLen;
            byte[] sendBuf = mCommon.COM_StructToBytes(mMsgData);
            try
            {
                AppendLog("UART TO TCP：" + mCommon.COM_Bytes2String(sendBuf, sendLen));
                // Send errors, and a socket already closed by the client thread, are ignored here;
                // the client thread detects a dead link on its own.
                mClientSocket.Send(sendBuf, sendLen, SocketFlags.None);
            }catch(SocketException){}catch(ObjectDisposedException){}
        }

        private void Tcp_DisconnectServer()
        {
            if(mTcpState == TcpState_en.TCP_UNCONNECTED) return;
            try
            {
                mClientSocket.Close();
                AppendLog("断开服务器");
            }
            catch (SocketException) { }
            mTcpState = TcpState_en.TCP_UNCONNECTED;
            Tcp_ShowState();
            // Resetting every timestamp to now delays the next connect attempt by
            // TCP_CONNECT_INTERVAL. For example, a disconnect at tick 100000 means no attempt
            // before 110000.
            mLastCommunicate = Environment.TickCount;
            mLastConnectTime = Environment.TickCount;
            mLastOnlineTime = Environment.TickCount;
            mLastKeepAliveTime = Environment.TickCount;
        }

        private void Tcp_ConnectServer()
        {
            // mLastConnectTime is updated after both success and failure, so attempts are spaced
            // at least 10 s apart either way.
            if (Math.Abs(Environment.TickCount - mLastConnectTime) < TCP_CONNECT_INTERVAL) return;
            mClientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            IPAddress ipAddress = IPAddress.Parse(mServerAddr);
            IPEndPoint endPoint = new IPEndPoint(ipAddress, SERVER_TCP_LISTEN_PORT);

            try
            {
                mClientSocket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.Debug, true);
                mClientSocket.SendTimeout = 1000;
                mClientSocket.ReceiveTimeout = 1000;
                // Blocks the client thread until the connect succeeds or fails; a failure leaves
                // the state UNCONNECTED.
                mClientSocket.Connect(endPoint);
                mTcpState = TcpState_en.TCP_CONNECTED;
                Tcp_ShowState();
                mLastCommunicate = Environment.TickCount;
                // Zeroing this lets the online request go out on the next pass instead of waiting
                // a full interval.
                mLastOnlineTime = 0;
                mLastKeepAliveTime = Environment.TickCount;
                AppendLog("已连接到服务器");
            }
            catch (SocketException )
            {
                mClientSocket.Close();
                AppendLog("连接服务器失败");
            }
            mLastConnectTime = Environment.TickCount;
        }

        private void Tcp_OnlineRequest()
        {
            // Sent while CONNECTED or OFFLINE, at most once per interval, until a successful
            // online reply moves the state to TCP_ONLINE.
            if (Math.Abs(Environment.TickCount - mLastOnlineTime) < TCP_ONLINE_INTERVAL) return;

            MSG_ONLINE_ST online = new MSG_ONLINE_ST(MSG_VERSION_CODE, MSG_VER_NAME_LEN, MSG_SERIAL_NUM_LEN, MSG_DEV_IP_LEN);
            byte[] swVer = System.Text.Encoding.Default.GetBytes(SW_VER_NAME);
            Array.Copy(swVer, online.devVer, swVer.Length);
            byte[] dev_sn = System.Text.Encoding.Default.GetBytes(mGatewaySn);
            Array.Copy(dev_sn, online.devSN, dev_sn.Length);
            // The message carries the first address the host name resolves to. All three text
            // fields are encoded with Encoding.Default.
            IPHostEntry host = Dns.Resolve(Dns.GetHostName());
            byte[] ip_addr = System.Text.Encoding.Default.GetBytes(host.AddressList[0].ToString());
            Array.Copy(ip_addr, online.devIp, ip_addr.Length);

            byte[] onlineMsg = mCommon.COM_StructToBytes(online);
            try
            {
                AppendLog("网关上线：" + mCommon.COM_Bytes2String(onlineMsg, onlineMsg.Length));
                mClientSocket.Send(onlineMsg);
            }
            catch (SocketException err)
            {
                // A send failure drops the state to UNCONNECTED, so later passes go back through
                // Tcp_ConnectServer.
                this.Tcp_DisconnectServer();
                AppendLog("发送上线请求失败，" + err.Message);
            }
            mLastOnlineTime = Environment.TickCount;
        }

        private void Tcp_KeepAliveRequest()
        {
            // Both gates must pass. Example: with the last reply at tick 200000 and the last
            // keepalive at 195000, the next keepalive goes out at 210000.
            if (Math.Abs(Environment.TickCount - mLastCommunicate) < TCP_KEEPALIVE_INTERVAL) return;
            if (Math.Abs(Environment.TickCount - mLastKeepAliveTime) < TCP_KEEPALIVE_INTERVAL) return;
 
            MSG_KEEP_ALIVE_ST keepAlive = new MSG_KEEP_ALIVE_ST();
            keepAlive.head.verCode = MSG_VERSION_CODE;
            keepAlive.head.msgType = (byte)MsgType_en.KEEPALIVE_MSG;

            byte[] keepAliveMsg = mCommon.COM_StructToBytes(keepAlive);
            try
            {
                AppendLog("网关心跳：" + mCommon.COM_Bytes2String(keepAliveMsg, keepAliveMsg.Length));
                mClientSocket.Send(keepAliveMsg);
            }
            catch (SocketException err)
            {
                this.Tcp_DisconnectServer();
                AppendLog("发送心跳请求失败，" + err.Message);
            }
            mLastKeepAliveTime = Environment.TickCount;
        }

        private void Tcp_BuildRequest()
        {
            switch (mTcpState)
            {
                case TcpState_en.TCP_UNCONNECTED:
                    Tcp_ConnectServer();
                    break;
                case TcpState_en.TCP_CONNECTED:
                case TcpState_en.TCP_OFFLINE:
                    Tcp_OnlineRequest();
                    break;
                case TcpState_en.TCP_ONLINE:
                    Tcp_KeepAliveRequest();
                    break;
                default:
                    break;
            }
        }

        private void Tcp_HandleRecvMsg(byte[] recvBuf, int recvLen)
        {
            // Each Receive result is parsed as one message starting at byte 0. Any message whose
            // version differs from MSG_VERSION_CODE is ignored.
            MSG_RESP_ST resp = (MSG_RESP_ST)mCommon.COM_BytesToStruct(recvBuf, recvLen, typeof(MSG_RESP_ST));
            MSG_DATA_ST data;
            if (resp.head.verCode != MSG_VERSION_CODE) return;
            // ~MSG_RESP_MASK promotes to the int 0xFFFFFF7F, so only bit 7 is cleared; 0x82 and
            // 0x02 select the same case.
            switch ((MsgType_en)(resp.head.msgType & (~MSG_RESP_MASK)))
            {
                case MsgType_en.ONLINE_MSG:
                    if (resp.errorCode == 0)
                    {
                        mTcpState = TcpState_en.TCP_ONLINE;
                        Tcp_ShowState();
                        // The keepalive interval restarts from the moment the gateway goes online.
                        mLastKeepAliveTime = Environment.TickCount;
                        AppendLog("网关已上线");
                    }
                    else
                    {
                        AppendLog("网关失败，错误码=" + resp.errorCode);
                    }
                    break;
                case MsgType_en.KEEPALIVE_MSG:
                    if (resp.errorCode == 0)
                    {
                        AppendLog("网关心跳正常");
                    }
                    else
                    {
                        // With the state OFFLINE, Tcp_BuildRequest returns to sending online
                        // requests while the socket stays open.
                        mTcpState = TcpState_en.TCP_OFFLINE;
                        Tcp_ShowState();
                        AppendLog("服务器丢失，错误码=" + resp.errorCode);
                    }
                    break;
                case MsgType_en.TRANS_ASKDATA_TYPE:
                    // The same bytes are reparsed as a data message, and its dataLen payload bytes
                    // are written to the serial port.
                    data = (MSG_DATA_ST)mCommon.COM_BytesToStruct(recvBuf, recvLen, typeof(MSG_DATA_ST));
                    AppendLog("Tx to 485：" + mCommon.COM_Bytes2String(data.data, data.dataLen));
                    Uart_Write(data.data, data.dataLen);
                    break;
                case MsgType_en.OFFLINE_MSG:
                    break;
                case MsgType_en.GET_DEVPARA_MSG:
                    break;
                default:
                    break;
            }
        }

        private void Tcp_RecvData(byte[] recvBuf)
        {
            int nRecv;
            if (mTcpState == TcpState_en.TCP_UNCONNECTED) return;
            try
            {
                // Receive blocks for up to the 1000 ms ReceiveTimeout, which also paces the client
                // loop while connected.
                nRecv = mClientSocket.Receive(recvBuf);
                if (nRecv > 0)
                {
                    AppendLog("Rx from TCP：" + mCommon.COM_Bytes2String(recvBuf, nRecv));
                    Tcp_HandleRecvMsg(recvBuf, nRecv);
                    mLastCommunicate = Environment.TickCount;
                }
            }
            catch (Exception )
            {
                // Any exception, a timeout included, drops the link only after TCP_LOST_TIME of
                // silence. For example, with the last reply at 300000, a timeout at 331000
                // disconnects.
                if (!(Math.Abs(Environment.TickCount - mLastCommunicate) < TCP_LOST_TIME))
                {
                    Tcp_DisconnectServer();
                    mLastCommunicate = Environment.TickCount;
                    AppendLog("超时未收到服务器数据，断开。");
                }
            }
        }

        private void Tcp_ClientThread()
        {
            byte[] recvBuf = new byte[1024];

            // Zeroed timestamps let the first connect attempt happen once TickCount exceeds
            // TCP_CONNECT_INTERVAL.
            mLastCommunicate = 0;
            mLastConnectTime = 0;
            mLastOnlineTime = 0;
            mLastKeepAliveTime = 0;

            // Runs for the life of the process. While disconnect is selected, Tcp_DisconnectServer
            // returns at once unless a link is up, and the thread sleeps a second per pass.
            while (true)
            {
                if (mUserSelect == UserSelect_en.ConnectServer)
                {                  
                    Tcp_BuildRequest();
                    Tcp_RecvData(recvBuf);
                }
                else
                {
                    Tcp_DisconnectServer();
                    Thread.Sleep(1000);
                }
            }
        }
        #endregion
    }
}
