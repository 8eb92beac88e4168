/*
 * Trims the process working set through Win32, once when AttachApp creates the single instance on
 * NT-based Windows, then from the Windows Forms idle event, throttled by lastHit to at most one
 * trim per second. All failures are swallowed.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace SmartAssembly.MemoryManagement
{
    /// <summary>
    /// Allow you to maintain low memory usage.
    /// </summary>
    public sealed class MemoryManager
    {

        #region Private instance
        private static MemoryManager instance = null;
        #endregion

        /// <summary>
        /// Passing -1 for both sizes asks Windows to remove as many pages as possible from the
        /// working set.
        /// </summary>
        [DllImport("kernel32", EntryPoint="SetProcessWorkingSetSize")]
        private extern static int SetProcessWorkingSetSize(IntPtr process, IntPtr minimumWorkingSetSize, IntPtr maximumWorkingSetSize);

        private void ReleaseMemory()
        {
            try
            {
                using (Process process = Process.GetCurrentProcess())
                    SetProcessWorkingSetSize(process.Handle, new IntPtr(-1), new IntPtr(-1));
            }
            catch
            {
            }
        }


        private void Application_Idle(object sender, EventArgs e)
        {
            try
            {
                long now = DateTime.Now.Ticks;
                // Ticks are 100 ns units, so idle events within 10,000,000 ticks of the last trim
                // are ignored.
                if (now - lastHit > TimeSpan.TicksPerSecond)
                {
                    lastHit = now;
                    ReleaseMemory();
                }
            }
            catch
            {
            }
        }

        #region Constructor
        /// <summary>
        /// Initializes a new instance of the <see cref="MemoryManager"/> class.
        /// </summary>
        private MemoryManager()
        {
            Application.Idle += new EventHandler(this.Application_Idle);
            ReleaseMemory();
        }
        #endregion
        /// <summary>
        /// Field initializers run before the constructor body, so the first idle trim follows the
        /// constructor's trim by at least a second.
        /// </summary>
        private long lastHit = DateTime.Now.Ticks;


        #region AttachApp
        /// <summary>
        /// Attaches the memory manager to the application on Windows NT platforms.
        /// </summary>
        public static void AttachApp()
        {
            try
            {
                // The null check stops repeated calls from adding more Idle handlers.
                if (instance == null && Environment.OSVersion.Platform == PlatformID.Win32NT)
                {
                    instance = new MemoryManager();
                }
            }
            catch
            {
            }
        }
        #endregion
    }
}
