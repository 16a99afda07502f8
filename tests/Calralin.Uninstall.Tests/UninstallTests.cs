/*
 * Runs the built uninstaller under Mono, as a user would, and checks what it leaves behind, with
 * one ISX64 check called in-process. Each test gets its own root under the temp folder: the
 * constructor runs stubs/install into it and Dispose deletes it. Every child process is launched
 * through Start, which puts stubs/ first on PATH, sets STUBS_LOG to the root's log file and
 * MONO_REGISTRY_PATH to the root's registry folder. That way the uninstaller's commands and
 * registry reads touch only this test's files. Dialogs are answered by Press, which polls xdotool
 * for a window title and then sends it a key.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Xunit;

namespace Calralin.Uninstall.Tests
{
    /// <summary>
    /// The uninstaller run as its users run it: the built program under Mono, started from a folder
    /// that stubs/install laid out, with stubs/ first on PATH and its dialogs answered through
    /// xdotool on the display that xvfb-run gives.
    /// </summary>
    public class UninstallTests : IDisposable
    {
        private const string Product = "{9185D1EA-EA88-4FC7-B568-28AD43D99E3C}";
        private const string UsbDriver = "{412D1E8F-B059-4BC7-A577-1A70D04FB50E}";
        /// <summary>
        /// These uninstall entries should remain afterwards, except the one GetDriverNeedFilesGuid
        /// returns, which the uninstaller removes along with Product and UsbDriver.
        /// </summary>
        private static readonly string[] SupportPackages =
        {
            "{950A8421-23D8-4E9B-8EF9-FD731EC472DE}", "{E6A53364-1BCD-4F9A-9788-5D79674FB00E}",
            "{A118700F-8FA4-4698-B285-A25D99844225}", "{E5DD560C-8448-44D4-B1F8-ED5569258B08}",
            "{7CCAC619-BBF5-4994-B957-77039E57CEB3}",
        };
        // What the Uninstall constructor lists under basePath.
        private static readonly string[] Listed =
        {
            "Calralin.exe", "CalralinMonitor.exe", "Logo.ico", "System.Web.Extensions.dll",
            "System.Web.Extensions.Design.dll", "System.Data.SQLite.dll", "MonthCalendar.dll",
            "Cjwdev.WindowsApi.dll", "Calralin.exe.config", "CalralinMonitor.exe.config",
            "Calralin.exe.manifest", "Cjwdev.WindowsApi.xml",
            "Config", "database", "log", "update", "driver",
        };

        /// <summary>
        /// CallerFilePath fills in this source file's path at compile time, so stubs/ is found two
        /// folders above the test source, wherever the test binary runs.
        /// </summary>
        private static readonly string Stubs = Path.GetFullPath(Path.Combine(SourceFolder(), "..", "..", "stubs"));
        /// <summary>
        /// A random name keeps each test's install, registry and log apart from every other test's.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly string folder;
        private readonly string log;
        private readonly string uninstallKey;

        public UninstallTests()
        {
            // The install sits one folder below its parent so that the uninstaller's removal of
            // the parent folder shows up in the log.
            folder = Path.Combine(root, "Zentelin", "Calralin");
            // Only the programs in stubs/ write this file, so its absence means none of them was
            // started.
            log = Path.Combine(root, "stubs.log");
            // Mono keeps LocalMachine keys as lower-case folders; on a 64-bit system the
            // uninstaller reads the Wow6432Node view.
            uninstallKey = Path.Combine(root, "registry", "LocalMachine", "software",
                Environment.Is64BitOperatingSystem ? "wow6432node" : "", "microsoft", "windows",
                "currentversion", "uninstall");
            Directory.CreateDirectory(root);
            // The constructor waits for the install to finish, so every test starts from a
            // complete layout.
            Start(Path.Combine(Stubs, "install"), folder).WaitForExit();
        }

        public void Dispose()
        {
            // The recursive delete removes the install, the registry and the log in one step.
            Directory.Delete(root, true);
        }

        [Fact]
        public void NoEndsTheProgramAndRemovesNothing()
        {
            string[] files = Directory.GetFileSystemEntries(folder, "*", SearchOption.AllDirectories);
            string[] keys = Directory.GetDirectories(uninstallKey);

            Process uninstaller = StartUninstaller();
            // The anchors make the pattern match only a window titled exactly Uninstall; "n"
            // answers No.
            Press("^Uninstall$", "n");

            Assert.True(uninstaller.WaitForExit(30000));
            Assert.Equal(files, Directory.GetFileSystemEntries(folder, "*", SearchOption.AllDirectories));
            Assert.Equal(keys, Directory.GetDirectories(uninstallKey));
            // No log line means no msiexec or cmd command was started.
            Assert.False(File.Exists(log));
        }

        [Fact]
        public void YesRemovesTheInstallAndEndsTheProgram()
        {
            // This entry is not in Listed, so it must survive the uninstall.
            File.WriteAllText(Path.Combine(folder, "notes.txt"), "not listed");
            // RemoveRegistry checks for each entry, so a missing one is passed over.
            Directory.Delete(Path.Combine(uninstallKey, UsbDriver.ToLower()));
            string[] before = Names(folder);
            Assert.Subset(before.ToHashSet(), Listed.ToHashSet());
            // Copies of /bin/sleep named after the two programs would run for 60 seconds, but the
            // asserts below require both to end within 5 seconds of the uninstaller.
            Process calralin = StartCopyOfSleep("Calralin");
            Process monitor = StartCopyOfSleep("CalralinMonitor");

            Process uninstaller = StartUninstaller();
            Press("^Uninstall$", "y");
            Press("^OK$", "Return");

            Assert.True(uninstaller.WaitForExit(30000));
            // 137 is 128 plus 9, the exit status of a process ended by SIGKILL.
            Assert.Equal(137, uninstaller.ExitCode); // ended by its own Kill()
            Assert.True(calralin.WaitForExit(5000));
            Assert.True(monitor.WaitForExit(5000));
            // Only the unlisted entries remain; here that is notes.txt.
            Assert.Equal(before.Except(Listed), Names(folder));
            string needFiles = Uninstall.GetDriverNeedFilesGuid();
            // The GUIDs are lower-cased because the registry key folders carry lower-case names.
            Assert.Equal(SupportPackages.Where(code => code != needFiles).Select(code => code.ToLower()).OrderBy(name => name),
                Names(uninstallKey));
            // The msiexec stand-in records a removal started while another runs as refused.
            string[] asked =
            {
                "msiexec /x " + Product + " /q",
                "msiexec /x " + UsbDriver + " /q",
                "msiexec /x " + needFiles + " /q",
                "cmd sc delete CalralinPCStart",
                "cmd taskkill /f /im  Calralin.Uninstall.exe",
                "cmd del  /s /q  Calralin.Uninstall.exe",
                "cmd rd   /s /q \"" + folder + "\"",
                "cmd rd  /s /q \"" + Path.GetDirectoryName(folder) + "\"",
                "cmd del %0",
            };
            // The stand-ins run on after the uninstaller has ended.
            for (int wait = 0; wait < 50 && File.ReadAllLines(log).Length < asked.Length; wait++)
            {
                // At most 50 waits of 200 ms, 10 seconds in all, for the log to reach the expected
                // number of lines.
                Thread.Sleep(200);
            }
            // Both sides are sorted because the commands run concurrently and write their lines in
            // no fixed order.
            Assert.Equal(asked.OrderBy(line => line), File.ReadAllLines(log).OrderBy(line => line));
        }

        [Fact]
        public void ISX64AnswersAsTheMachineIs()
        {
            TextWriter console = Console.Out;
            StringWriter printed = new StringWriter();
            // Console output is captured so the test can check that ISX64 prints nothing.
            Console.SetOut(printed);
            try
            {
                Assert.Equal(Environment.Is64BitOperatingSystem, Uninstall.ISX64());
            }
            finally
            {
                // Restoring in finally keeps later tests' console intact even when the assert
                // throws.
                Console.SetOut(console);
            }
            Assert.Equal("", printed.ToString());
        }

        private Process StartUninstaller()
        {
            // The working directory is the install folder, so mono finds the executable there.
            return Start("mono", "Calralin.Uninstall.exe", folder);
        }

        private Process StartCopyOfSleep(string name)
        {
            string file = Path.Combine(root, name);
            // Copying the program gives the process its own name, so it can be found by that name
            // instead of as sleep.
            File.Copy("/bin/sleep", file);
            return Start(file, "60");
        }

        /// <summary>Waits for the window that has that name and sends it the key.</summary>
        private void Press(string window, string key)
        {
            // The loop tries 60 times at 500 ms intervals, about 30 seconds, before giving up with
            // TimeoutException.
            for (int wait = 0; wait < 60; wait++)
            {
                Process search = Start("xdotool", "search --name " + window);
                string found = search.StandardOutput.ReadToEnd().Trim();
                search.WaitForExit();
                if (found != "")
                {
                    // When several windows match, only the first window id printed gets the key.
                    Start("xdotool", "key --window " + found.Split('\n')[0] + " " + key).WaitForExit();
                    return;
                }
                Thread.Sleep(500);
            }
            throw new TimeoutException("No window " + window);
        }

        /// <summary>
        /// Starts a program with stubs/ first on PATH, the stand-ins' log and this test's registry,
        /// and no console input, as a Windows program has none.
        /// </summary>
        private Process Start(string file, string arguments, string workingDirectory = null)
        {
            // UseShellExecute must be false for the streams to be redirected and the environment
            // variables to apply.
            ProcessStartInfo info = new ProcessStartInfo(file, arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = workingDirectory ?? root,
            };
            info.EnvironmentVariables["PATH"] = Stubs + ":" + info.EnvironmentVariables["PATH"];
            info.EnvironmentVariables["STUBS_LOG"] = log;
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(root, "registry");
            Process process = Process.Start(info);
            // Closing stdin at once gives end of input to any read from the console.
            process.StandardInput.Close();
            return process;
        }

        private static string[] Names(string path)
        {
            // Only sorted file names are returned, so comparisons depend neither on full paths nor
            // on enumeration order.
            return Directory.GetFileSystemEntries(path).Select(Path.GetFileName).OrderBy(name => name).ToArray();
        }

        private static string SourceFolder([CallerFilePath] string file = "")
        {
            return Path.GetDirectoryName(file);
        }
    }
}
