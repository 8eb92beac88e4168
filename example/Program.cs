/*
 * Attaches the memory manager, then runs a Windows Forms message loop on an empty form.
 */
using System;
using System.Windows.Forms;
using SmartAssembly.MemoryManagement;

namespace Example
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            MemoryManager.AttachApp();
            Application.Run(new Form());
        }
    }
}
