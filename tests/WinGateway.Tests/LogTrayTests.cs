/*
 * Checks two behaviours of the form. The log box clears itself when it grows too long instead of
 * trimming. Closing the form hides it to the tray, and a tray menu item or a custom window message
 * restores it.
 */
using System;
using System.Windows.Forms;
using Xunit;

namespace WinGateway.Tests
{
    public class LogTrayTests
    {
        [Fact]
        public void ClearButtonAndOverflowClearTheLog()
        {
            WinGateway form = Gui.Open();
            Gui.Find<Button>(form, "btn_clear_log").PerformClick();
            Assert.Equal("", Gui.Log(form));

            // A 31000-character entry is kept whole with its bracketed prefix and CRLF. Adding
            // 1000 more empties the whole log.
            form.AppendLog(new string('x', 31000));
            Assert.Matches(@"^\[.+\]: x{31000}\r\n$", Gui.Log(form));
            form.AppendLog(new string('y', 1000));
            Assert.Equal("", Gui.Log(form));
        }

        [Fact]
        public void CloseHidesToTrayAndTrayOrMessageRestores()
        {
            WinGateway form = Gui.Open();
            // Close is expected to hide the form and show the tray icon, not end the program.
            form.Close();
            Gui.Pump(() => false, 300);
            Assert.False(form.Visible);
            Assert.Equal(FormWindowState.Minimized, form.WindowState);
            Assert.True(form.notifyIcon1.Visible);

            form.notifyIcon1.ContextMenu.MenuItems[0].PerformClick();
            Assert.True(Gui.Pump(() => form.WindowState == FormWindowState.Normal, 3000));
            Assert.True(form.Visible);
            Assert.False(form.notifyIcon1.Visible);

            form.WindowState = FormWindowState.Minimized;
            Assert.True(Gui.Pump(() => form.WindowState == FormWindowState.Minimized, 3000));
            // PreFilterMessage must consume message 0xb0b0 (return true) and restore the window,
            // and must pass 0xb0b1 through.
            Message restore = Message.Create(form.Handle, 0xb0b0, IntPtr.Zero, IntPtr.Zero);
            Assert.True(form.PreFilterMessage(ref restore));
            Assert.True(Gui.Pump(() => form.WindowState == FormWindowState.Normal, 3000));
            Message other = Message.Create(form.Handle, 0xb0b1, IntPtr.Zero, IntPtr.Zero);
            Assert.False(form.PreFilterMessage(ref other));
        }
    }
}
