/*
 * Runs the built Install_TrueColor.exe under mono in a fresh temporary working folder and checks
 * what it leaves behind. Start feeds it fake WMI instances through WMI_INSTANCES and puts the
 * stubs folder first on PATH. WriteExport supplies an Export folder with a script installer and
 * colour profiles. Press answers the program's dialogs through xdotool. Finish bounds each run to
 * 30 seconds.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Install_TrueColor.Tests
{
    // Starts the built exe under Mono as the README does; the cases share the install folder, so they run one at a time.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// The constructor deletes this folder so each case starts without it; file names are
        /// appended directly, so the trailing slash is needed.
        /// </summary>
        const string InstallPath = "/usr/share/Contoso Imaging/TrueColor/";
        /// <summary>
        /// One WMI line: the class name, then tab-separated fields. The C# "\\" is a single
        /// backslash, so the ID ends in ABC1234, matching Export/ABC1234.
        /// </summary>
        const string Monitor = "Win32_PnPSignedDriver\tDeviceClass=MONITOR\tHardWareID=MONITOR\\ABC1234\n";
        /// <summary>
        /// Four folders up from the test output directory; the exe and stubs paths are resolved
        /// from here.
        /// </summary>
        static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
        /// <summary>
        /// xUnit builds a new instance per case, so every case gets its own folder, removed in
        /// Dispose.
        /// </summary>
        readonly string folder = Directory.CreateTempSubdirectory().FullName;

        public ProgramTests()
        {
            if (Directory.Exists(InstallPath))
            {
                Directory.Delete(InstallPath, true);
            }
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        void Write(string name, string text)
        {
            string path = Path.Combine(folder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        void WriteExport()
        {
            // The script writes its arguments, space-joined plus a newline, to installer-args in
            // its working directory; a single /S therefore reads back as "/S\n".
            Write("Export/Setup_MSI.exe", "#!/bin/sh\necho \"$@\" > installer-args\n");
            // Without the execute bit the script cannot start; one case removes it to make setup
            // fail.
            Process.Start("chmod", "+x " + Path.Combine(folder, "Export/Setup_MSI.exe")).WaitForExit();
            Write("Export/ABC1234/a.icm", "a");
            Write("Export/ABC1234/b.icm", "b");
        }

        Process Start(string instances, params string[] args)
        {
            Write("wmi.txt", instances);
            ProcessStartInfo info = new ProcessStartInfo("mono") { WorkingDirectory = folder, RedirectStandardOutput = true };
            info.ArgumentList.Add(Path.Combine(Root, "src/bin/Debug/net48/Install_TrueColor.exe"));
            foreach (string arg in args)
            {
                info.ArgumentList.Add(arg);
            }
            // Lets mono resolve Windows-style paths against the Linux file system.
            info.Environment["MONO_IOMAP"] = "all";
            info.Environment["WMI_INSTANCES"] = Path.Combine(folder, "wmi.txt");
            // Commands the program starts are looked up in the stubs folder before the system
            // ones.
            info.Environment["PATH"] = Path.Combine(Root, "stubs") + ":" + info.Environment["PATH"];
            return Process.Start(info);
        }

        static void Press(string button, string keys)
        {
            // Waits up to 30 seconds for a visible window named exactly the given pattern; the
            // name is a regex, so "." matches any character. The keys then go to the focused
            // window.
            Process search = Process.Start("timeout", "30 xdotool search --sync --onlyvisible --name ^" + button + "$");
            search.WaitForExit();
            Assert.Equal(0, search.ExitCode);
            Process.Start("xdotool", "key " + keys).WaitForExit();
        }

        static string Finish(Process program)
        {
            // The program is killed before the assertion so a hung run does not outlive the case.
            bool exited = program.WaitForExit(30000);
            if (!exited)
            {
                program.Kill();
            }
            Assert.True(exited, "the program did not end by itself");
            return program.StandardOutput.ReadToEnd();
        }

        [Fact]
        public void SilentInstallCleansOldDataAndKeepsTheModelFile()
        {
            WriteExport();
            Directory.CreateDirectory(InstallPath);
            File.WriteAllText(InstallPath + "ct.dat", "old");
            File.WriteAllText(InstallPath + "other.txt", "kept");

            // The DISPLAY line plus the monitor line form a supported system, so setup runs with
            // /S.
            Finish(Start("Win32_PnPSignedDriver\tDeviceClass=DISPLAY\tHardWareID=PCI\\VEN_1\n" + Monitor, "silent"));

            Assert.Equal("/S\n", File.ReadAllText(Path.Combine(folder, "installer-args")));
            Assert.False(File.Exists(InstallPath + "ct.dat"));
            Assert.True(File.Exists(InstallPath + "other.txt"));
            Assert.Equal("", File.ReadAllText(InstallPath + "ABC1234.txt"));
            Assert.Equal("a", File.ReadAllText(InstallPath + "a.icm"));
            Assert.Equal("b", File.ReadAllText(InstallPath + "b.icm"));

            // In the second run, an existing model file must survive, while CT.dat from Export
            // replaces the installed copy.
            File.WriteAllText(InstallPath + "ABC1234.txt", "settings");
            Write("Export/ABC1234/CT.dat", "new");
            Finish(Start(Monitor, "silent"));

            Assert.Equal("settings", File.ReadAllText(InstallPath + "ABC1234.txt"));
            Assert.Equal("new", File.ReadAllText(InstallPath + "CT.dat"));
        }

        [Theory]
        [InlineData("Win32_PnPSignedDriver\tDeviceClass=MONITOR\tHardWareID=MONITOR\\XYZ9999\n")]
        [InlineData("Win32_PnPSignedDriver\tDeviceClass=DISPLAY\tHardWareID=MONITOR\\ABC1234\n")]
        public void UnsupportedSystemShowsTheNoticeAndInstallsNothing(string instances)
        {
            WriteExport();
            Process program = Start(instances, "silent");
            // The notice must be dismissed, or the program never ends and Finish fails.
            Press("OK", "Return");
            Finish(program);

            Assert.False(File.Exists(Path.Combine(folder, "installer-args")));
            Assert.False(Directory.Exists(InstallPath));
        }

        [Fact]
        public void InstallErrorIsShownInsteadOfTheUnsupportedNotice()
        {
            WriteExport();
            // Setup now fails to start, and the error window must appear in place of the OK
            // notice. The finally block still waits for the program to end.
            Process.Start("chmod", "-x " + Path.Combine(folder, "Export/Setup_MSI.exe")).WaitForExit();
            Process program = Start(Monitor, "silent");
            try
            {
                Press("Setup.failed", "Return");
            }
            finally
            {
                Finish(program);
            }
        }

        [Fact]
        public void NoExportFolderEndsQuietly()
        {
            // A dialog here would block the run, so Finish also checks that none appears.
            Finish(Start(Monitor, "silent"));

            Assert.False(Directory.Exists(InstallPath));
        }

        [Fact]
        public void RestartPromptRestartsOnlyOnYes()
        {
            WriteExport();
            // Without "silent" the program asks about restarting; Return accepts Yes.
            Process program = Start(Monitor);
            Press("Yes", "Return");
            string output = Finish(program);

            Assert.Contains("ShutDown -r -t 0", output);
            Assert.True(File.Exists(InstallPath + "ABC1234.txt"));

            program = Start(Monitor);
            // Tab moves focus off Yes before Return, so no restart command may be printed.
            Press("Yes", "Tab Return");
            Assert.DoesNotContain("-r -t 0", Finish(program));
        }
    }
}
