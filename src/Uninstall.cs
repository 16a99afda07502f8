/*
 * Removes an installed product from the machine once the user confirms. The constructor fills the
 * file and folder lists, and the form's Load handler does the work in order: it removes two MSI
 * products, stops the product's processes, deletes a service, the listed files and folders, and
 * the registry Uninstall entries, then deletes itself through a generated batch script.
 * RemoveRegistry picks a third MSI product code through GetDriverNeedFilesGuid, which combines
 * GetOSType and ISX64. The process kills itself in both the Yes and No branches, so the form never
 * stays open.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Calralin.Uninstall
{
    public partial class Uninstall : Form
    {
        /// <summary>
        /// Only fills the two lists; nothing is deleted until the Load handler runs after the user
        /// answers Yes.
        /// </summary>
        public Uninstall()
        {
            InitializeComponent();
            #region DeleteFile
            // basePath is joined with file names with no separator added, so these paths rely on
            // the trailing backslash that BaseDirectory normally carries.
            DeleteFile.Add(basePath + "Calralin.exe");
            DeleteFile.Add(basePath + "CalralinMonitor.exe");
            DeleteFile.Add(basePath + "Logo.ico");
            DeleteFile.Add(basePath + "System.Web.Extensions.dll");
            DeleteFile.Add(basePath + "System.Web.Extensions.Design.dll");
            DeleteFile.Add(basePath + "System.Data.SQLite.dll");
            DeleteFile.Add(basePath + "MonthCalendar.dll");
            DeleteFile.Add(basePath + "Cjwdev.WindowsApi.dll");
            DeleteFile.Add(basePath + "Calralin.exe.config");
            DeleteFile.Add(basePath + "CalralinMonitor.exe.config");
            DeleteFile.Add(basePath + "Calralin.exe.manifest");
            DeleteFile.Add(basePath + "Cjwdev.WindowsApi.xml");
            // Shortcuts are listed under several Start Menu and desktop locations used by
            // different Windows versions and display languages; File.Delete does not throw for a
            // file that does not exist, so paths absent on this machine cost nothing.
            DeleteFile.Add(@"C:\Documents and Settings\All Users\「Start」Menu\Program\Calralin\Calralin.lnk");
            DeleteFile.Add(@"C:\Documents and Settings\All Users\「Start」Menu\Program\Calralin\Install NET Framework4.0.lnk");
            DeleteFile.Add(@"C:\Documents and Settings\All Users\「Start」Menu\Program\Calralin\Install USB Driver(x86).lnk");
            DeleteFile.Add(@"C:\Documents and Settings\All Users\「Start」Menu\Program\Calralin\Install USB Driver(x64).lnk");
            DeleteFile.Add(@"C:\Documents and Settings\All Users\「Start」Menu\Program\Calralin\Uninstall.lnk");
            DeleteFile.Add(@"C:\Documents and Settings\All Users\桌面\Calralin.lnk");
            DeleteFile.Add(@"C:\Documents and Settings\All Users\Desktop\Calralin.lnk");
            DeleteFile.Add(@"C:\Documents and Settings\All Users\Start Menu\Programs\Calralin\Calralin.lnk");
            DeleteFile.Add(@"C:\Documents and Settings\All Users\Start Menu\Programs\Calralin\Install NET Framework4.0.lnk");
            DeleteFile.Add(@"C:\Documents and Settings\All Users\Start Menu\Programs\Calralin\Install USB Driver(x86).lnk");
            DeleteFile.Add(@"C:\Documents and Settings\All Users\Start Menu\Programs\Calralin\Install USB Driver(x64).lnk");
            DeleteFile.Add(@"C:\Documents and Settings\All Users\Start Menu\Programs\Calralin\Uninstall.lnk");
            DeleteFile.Add(@"C:\ProgramData\Microsoft\Windows\Start Menu\Programs\Calralin\Calralin.lnk");
            DeleteFile.Add(@"C:\ProgramData\Microsoft\Windows\Start Menu\Programs\Calralin\Install NET Framework4.0.lnk");
            DeleteFile.Add(@"C:\ProgramData\Microsoft\Windows\Start Menu\Programs\Calralin\Install USB Driver(x86).lnk");
            DeleteFile.Add(@"C:\ProgramData\Microsoft\Windows\Start Menu\Programs\Calralin\Install USB Driver(x64).lnk");
            DeleteFile.Add(@"C:\ProgramData\Microsoft\Windows\Start Menu\Programs\Calralin\Uninstall.lnk");
            DeleteFile.Add(@"C:\Users\Public\Desktop\Calralin.lnk");
            #endregion
            #region DeleteDir
            // Directories are deleted recursively; a path that does not exist throws inside the
            // Load loop, and that exception is swallowed there.
            DeleteDir.Add(@"C:\Documents and Settings\All Users\「开始」菜单\程序\Calralin");
            DeleteDir.Add(@"C:\Documents and Settings\All Users\「Start」Menu\Program\Calralin");
            DeleteDir.Add(@"C:\ProgramData\Microsoft\Windows\Start Menu\Programs\Calralin");
            DeleteDir.Add(@"C:\Documents and Settings\All Users\Start Menu\Programs\Calralin");
            DeleteDir.Add(@"C:\ProgramData\Microsoft\Windows\Start Menu\Programs\Calralin");
            DeleteDir.Add(@"C:\ProgramData\Microsoft\Windows\Start Menu\Programs\Calralin");
            // These folders sit beside the uninstaller in the application folder and are removed
            // with all their contents.
            DeleteDir.Add(basePath + "Config");
            DeleteDir.Add(basePath + "database");
            DeleteDir.Add(basePath + "log");
            DeleteDir.Add(basePath + "update");
            DeleteDir.Add(basePath + "driver");
            #endregion
        }

       /// <summary>
       /// Static and set once from the application's base folder, so every path built from it
       /// points at the folder holding this executable.
       /// </summary>
       public static  string basePath = AppDomain.CurrentDomain.BaseDirectory;

        private List<string> DeleteDir = new List<string>();
        private List<string> DeleteFile = new List<string>();
        /// <summary>
        /// Runs on form Load, before the form is drawn, so the confirmation box is the first thing
        /// the user sees.
        /// </summary>
        private void Uninstall_Load(object sender, EventArgs e)
        {
            //卸载Calralin软件提示对话框
            string strMsg = "Are you sure remove  Calralin?";
            string strTitle = "Uninstall";
            // Passing this form as owner keeps the question above the borderless form.
            DialogResult dr = MessageBox.Show(this, strMsg, strTitle, MessageBoxButtons.YesNo);
            if (dr == DialogResult.Yes) //选择“确认”
            {
                // msiexec /x removes the product by its code and /q hides its UI; Windows Installer
                // runs one removal at a time, so each is waited for before the next starts.
                Process.Start("msiexec", " /x {9185D1EA-EA88-4FC7-B568-28AD43D99E3C} /q").WaitForExit();
                Process.Start("msiexec", " /x {412D1E8F-B059-4BC7-A577-1A70D04FB50E} /q").WaitForExit();
                // Processes are stopped only after the MSI removals and before the file loop, so
                // Calralin.exe and CalralinMonitor.exe are not locked when File.Delete reaches
                // them.
                TaskKillCalralin();
                // Removes the CalralinPCStart service registration.
                ExeCommand("sc delete CalralinPCStart");
                // Each delete has its own try, so one locked or missing file does not stop the
                // rest of the list.
                foreach (string s in DeleteFile)
                    try
                    {
                        File.Delete(s);
                    }
                    catch (Exception)
                    {
                    }
                foreach (string s in DeleteDir)
                    try
                    {
                        Directory.Delete(s, true);
                    }
                    catch (Exception)
                    {
                    }
                // Registry cleanup comes after the file deletion; an exception from it is not
                // caught here and would stop the run before the success message and self-deletion.
                RemoveRegistry();
                MessageBox.Show("Successfully removed");
                {

                    #region del bin (self)

                    {
                        #region 杀死正在运行的工具进程，并删除该目录下bin
                        // The working directory, not basePath, decides which folders the batch
                        // script removes.
                        string currentDir = System.IO.Directory.GetCurrentDirectory();
                        StringBuilder sb = new StringBuilder();
                        // The script first ends any running copy of the uninstaller so its
                        // executable can be deleted.
                        sb.AppendLine("taskkill /f /im  Calralin.Uninstall.exe");
                        sb.AppendLine("del  /s /q  Calralin.Uninstall.exe");
                        // The working folder is removed only when its path contains "calralin", so
                        // running the uninstaller from an unrelated folder never deletes that
                        // folder.
                        if (currentDir.ToLower().Trim().Contains("calralin"))
                        {
                            // Example: a working directory of D:\zentelin\calralin contains
                            // "calralin", so this line adds rd for D:\zentelin\calralin, and the
                            // next check also adds rd for D:\zentelin.
                            sb.AppendLine("rd   /s /q \"" + currentDir + "\"");
                        }
                        // The parent folder is removed too only when the path also contains
                        // "zentelin"; both checks compare lowercased, trimmed text.
                        if (currentDir.ToLower().Trim().Contains("calralin") && currentDir.ToLower().Trim().Contains("zentelin"))
                        {
                            sb.AppendLine("rd  /s /q \"" + Directory.GetParent(currentDir).FullName + "\"");
                        }
                       
                        // %0 is the batch file's own path, so the script removes itself as its
                        // last step.
                        sb.AppendLine("del %0"); //删除批处理本身
                        // AppendAllText adds to any Uninstall.bat already in the folder instead of
                        // replacing it.
                        File.AppendAllText(basePath + "Uninstall.bat", sb.ToString());
                        Process.Start(basePath + "Uninstall.bat");// 开启脚本
                        // Ending this process releases the lock on Calralin.Uninstall.exe so the
                        // batch script can delete it; the form is never closed normally.
                        Process.GetCurrentProcess().Kill();// 关闭自己                
                        #endregion
                    }

                    #endregion
                }
            }
            else
            {
                //选择“取消”
                Process.GetCurrentProcess().Kill();
            }
        }

        /// <summary>
        /// Runs one command line through a hidden cmd.exe by writing it to the shell's standard
        /// input rather than passing it as an argument; any failure to start is swallowed, and the
        /// caller gets no result or exit code.
        /// </summary>
        public static void ExeCommand(string cmdLine)
        {
            Process p = new Process();
            p.StartInfo.FileName = "cmd.exe";
            // Redirecting standard input needs UseShellExecute set to false.
            p.StartInfo.UseShellExecute = false; //是否使用操作系统shell启动
            p.StartInfo.RedirectStandardInput = true; //接受来自调用程序的输入信息
            p.StartInfo.RedirectStandardOutput = true; //由调用程序获取输出信息
            p.StartInfo.RedirectStandardError = true; //重定向标准错误输出
            p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            p.StartInfo.CreateNoWindow = true; //不显示程序窗口
            try
            {
                p.Start();
                p.StandardInput.WriteLine(cmdLine);
                Console.Read();

                // Close releases this Process object's resources; it does not terminate cmd.exe.
                p.Close();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 找到名为“Calralin”的进程并杀死
        /// </summary>
        private void TaskKillCalralin()
        {
            // Each process name gets its own try, so a failure with Calralin still lets
            // CalralinMonitor be stopped.
            try
            {
                Process[] proc = Process.GetProcessesByName("Calralin");
                if (proc.Length > 0)
                {
                    // Only the first process found with this name is killed, and WaitForExit
                    // blocks until it has ended so its files are released.
                    proc[0].Kill();
                    proc[0].WaitForExit();
                }
            }
            catch
            {
            }
            try
            {
                Process[] proc = Process.GetProcessesByName("CalralinMonitor");
                if (proc.Length > 0)
                {
                    proc[0].Kill();
                    proc[0].WaitForExit();
                }
            }
            catch
            {
            }
        }


        /// <summary>
        /// 卸载Registry
        /// </summary>
        public static void RemoveRegistry()
        {
            // These two codes are the same products that the Load handler removed with msiexec;
            // here only their Uninstall registry keys are deleted.
            string LiteUpgradeGuid = "{412D1E8F-B059-4BC7-A577-1A70D04FB50E}";//Calralin USB Driver (Upgrade)
            string CalralinGuid = "{9185D1EA-EA88-4FC7-B568-28AD43D99E3C}";//Calralin轻端
            // Started without waiting, so this removal runs alongside the registry deletion below.
            string NeedFilesGuid = GetDriverNeedFilesGuid();

            //卸载NET Framework Need Files 32Bit|64Bit
            Process.Start("msiexec", " /x " + NeedFilesGuid + " /q");
            string uninstallKeyPath;
            // On 64-bit Windows, entries written by 32-bit installers live under the Wow6432Node
            // view, so that path is opened instead.
            if (ISX64())
            {
                uninstallKeyPath = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\";
            }
            else
            {
                uninstallKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
            }
            RegistryKey currentMachine = Registry.LocalMachine;
            // Opened writable, because DeleteSubKey needs write access to the parent key.
            RegistryKey regKey = currentMachine.OpenSubKey(uninstallKeyPath, true);
            // Each subkey is probed first, so DeleteSubKey's throw-if-missing flag never fires for
            // an absent product.
            RegistryKey subKey = regKey.OpenSubKey(LiteUpgradeGuid);
            if (subKey != null)
            {
                regKey.DeleteSubKey(LiteUpgradeGuid, true);
            }
            subKey = regKey.OpenSubKey(CalralinGuid);
            if (subKey != null)
            {
                regKey.DeleteSubKey(CalralinGuid, true);
            }
            subKey = regKey.OpenSubKey(NeedFilesGuid);
            if (subKey != null)
            {
                regKey.DeleteSubKey(NeedFilesGuid, true);
            }
        }

        #region 硬件信息

        /// <summary>
        /// 获取操作系统版本
        /// </summary>
        /// <returns></returns>
        public static string GetOSType()
        {
            // Maps the Environment.OSVersion major and minor numbers to a name;
            // GetDriverNeedFilesGuid compares against these exact strings.
            Version ver = System.Environment.OSVersion.Version;
            string fullName = "";
            if (ver.Major == 5 && ver.Minor == 0)
            {
                fullName = "Windows2000";
            }
            else if (ver.Major == 5 && ver.Minor == 1)
            {
                fullName = "WindowsXP";
            }
            else if (ver.Major == 5 && ver.Minor == 2)
            {
                fullName = "Windows2003";
            }
            else if (ver.Major == 6 && ver.Minor == 0)
            {
                fullName = "WindowsVista";
            }
            else if (ver.Major == 6 && ver.Minor == 1)
            {
                fullName = "Windows7";
            }
            else if (ver.Major >= 6 && ver.Minor >= 2)//目前Windows版本号为6.2。 
            {
                // Any version with major at least 6 and minor at least 2 lands here, for example
                // 6.3; version 10.0 fails because its minor is 0 and falls through to "Unknown".
                fullName = "Windows8";
            }
            else
            {
                fullName = "Unknown";
            }
            return fullName;
        }
        /// <summary>
        /// 获取应该卸载的NeedFiles Guid
        /// </summary>
        /// <returns></returns>
        public static string GetDriverNeedFilesGuid()
        {
            // The OS name and architecture together pick one MSI product code; for example,
            // Windows 7 on 64-bit skips the first two checks and returns the code from the Vista/7
            // x64 branch.
            bool IsX64 = ISX64();
            string OSType = GetOSType();

            if (OSType == "Windows2000" || OSType == "WindowsXP" || OSType == "Windows2003")
            {
                return "{950A8421-23D8-4E9B-8EF9-FD731EC472DE}";
            }
            if (OSType == "WindowsVista" || OSType == "Windows7")
            {
                if (!IsX64)
                {
                    return "{E6A53364-1BCD-4F9A-9788-5D79674FB00E}";
                }
            }
            if (OSType == "WindowsVista" || OSType == "Windows7")
            {
                if (IsX64)
                {
                    return "{A118700F-8FA4-4698-B285-A25D99844225}";
                }
            }
            // "Unknown" is grouped with Windows8, so an OS reporting version 10.0 gets one of
            // these two codes according to ISX64.
            if (OSType == "Windows8" || OSType == "Unknown")
            {
                if (!IsX64)
                {
                    return "{E5DD560C-8448-44D4-B1F8-ED5569258B08}";
                }
            }
            if (OSType == "Windows8" || OSType == "Unknown")
            {
                if (IsX64)
                {
                    return "{7CCAC619-BBF5-4994-B957-77039E57CEB3}";
                }
            }
            // Reached only if no earlier branch returned; it repeats the Vista/7 x64 code.
            return "{A118700F-8FA4-4698-B285-A25D99844225}";

        }


        /// <summary>
        /// 判断当前系统是X64还是X32
        /// </summary>
        /// <returns></returns>
        public static bool ISX64()
        {
            // Asks WMI for the processor address width rather than checking the process bitness,
            // so a 32-bit build of this tool still reports a 64-bit machine as 64.
            try
            {
                string OSArchitecture = string.Empty;
                ConnectionOptions co = new ConnectionOptions();             //连接选项    
                ManagementScope ms = new ManagementScope("//localhost", co);

                //查询语句
                ObjectQuery sq = new ObjectQuery("select AddressWidth from Win32_Processor");
                //带入查询语句
                ManagementObjectSearcher mos = new ManagementObjectSearcher(ms, sq);
                ManagementObjectCollection moc = mos.Get();

                // On machines with several processors each row overwrites OSArchitecture, so the
                // last one reported decides.
                foreach (ManagementObject mo in moc)
                {
                    //获取系统架构
                    OSArchitecture = mo["AddressWidth"].ToString();
                }
                // Returns true only for the exact text "64"; no rows, or a width of 32, gives
                // false.
                return OSArchitecture == "64";
            }
            catch (Exception ex)
            {
                // Any WMI failure is written to the console and treated as 32-bit, which sends
                // RemoveRegistry to the non-Wow6432Node path.
                Console.WriteLine(ex.ToString());
                return false;
            }
        }
        #endregion

    }
}
