/*
 * Swaps the TextBox's native window class for RICHEDIT50W and adds extended style bit 0x20, but
 * only when msftedit.dll loads. Otherwise the ordinary TextBox window is created.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
namespace DigitalWM
{
    public class TransparentText : TextBox
    {
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                if (LoadLibrary("msftedit.dll") != IntPtr.Zero)
                {
                    cp.ExStyle |= 0x00000020;
                    cp.ClassName = "RICHEDIT50W";
                }
                return cp;
            }
        }
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr LoadLibrary(string lpFileName);
    }
}
