/*
 * Starts the Windows Forms app on an STA thread and shows the Uninstall form, whose Load handler
 * performs the whole removal.
 */
using System;
using System.Windows.Forms;

namespace Calralin.Uninstall
{
    static class Program
    {
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Uninstall());
        }
    }
}
