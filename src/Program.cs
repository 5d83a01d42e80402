/*
 * Installs support files for the attached monitor. It reads the first monitor's hardware ID
 * through WMI and looks for an Export subfolder with that exact name. Only if that subfolder
 * exists does it run a bundled installer, remove old data files, copy the subfolder into a shared
 * application-data folder, and offer a restart. ExecuteShellCommand waits for the installer to
 * exit, so the copying starts only after it finishes. Expected I/O and process errors show their
 * message, and anything else is reported as an unsupported system.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System.Diagnostics;
using System.Management;

namespace Install_TrueColor
{
    class Program
    {
        static void Main(string[] args)
        {
            string s_InstallPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)+"\\Contoso Imaging\\TrueColor\\";
            // The path is built from the current working directory, not the executable's location.
            // If Export is missing, Main does nothing and shows no message.
            string s_SupportPath = Directory.GetCurrentDirectory() + "\\Export";
            string[] files;
            try
            {
                if (Directory.Exists(s_SupportPath))
                {
                    string s_PathName = GetMonitorModel();
                    // A monitor whose stripped hardware ID is X needs a folder Export\X. An empty
                    // ID or a missing folder leads to the "not supported" message.
                    if(!string.IsNullOrEmpty(s_PathName) && Directory.Exists(s_SupportPath+"\\"+s_PathName))
                    {
                        //Execute MSI Setup
                        files = Directory.GetFiles(s_SupportPath);
                        foreach (string file in files)
                        {
                            // This matches on substrings of the file name, so any name containing
                            // both ".exe" and "msi" qualifies. Only the first match in directory
                            // order runs, with "/S". If nothing matches, setup continues without
                            // an installer.
                            if (Path.GetFileName(file).ToLower().Contains(".exe") && Path.GetFileName(file).ToLower().Contains("msi"))
                            {
                                ExecuteShellCommand(file, "/S");
                                break;
                            }
                        }

                        if (!Directory.Exists(s_InstallPath))
                        {
                            Directory.CreateDirectory(s_InstallPath);
                        }
                        else
                        {
                            //remove old data files
                            string s_FileName = s_InstallPath + "CT.dat";
                            // Both spellings are deleted. On a case-insensitive file system the
                            // second check finds nothing once the first file is gone.
                            if (File.Exists(s_FileName))
                            {
                                File.Delete(s_FileName);
                            }
                            s_FileName = s_InstallPath + "ct.dat";
                            if (File.Exists(s_FileName))
                            {
                                File.Delete(s_FileName);
                            }
                        }

                        //Create config file if not already existed
                        if (!File.Exists(s_InstallPath  + s_PathName + ".txt"))
                        {
                            // Appending empty text creates an empty file. The check above keeps an
                            // existing file as it is.
                            File.AppendAllText(s_InstallPath + s_PathName + ".txt", "", Encoding.ASCII);
                        }
                        //Overwrite files for this monitor
                        files = Directory.GetFiles(s_SupportPath+"\\"+s_PathName);
                        // Only top-level files are copied, overwriting same-named files.
                        // Subfolders are not copied.
                        foreach (string file in files)
                        {
                            string fileName = Path.GetFileName(file);
                            string destinationPath = Path.Combine(s_InstallPath, fileName);
                            File.Copy(file, destinationPath, true);
                        }
                        //Restart
                        if (args.Length <= 0)
                        {
                            // This runs only when Main gets no command-line arguments, so any
                            // argument skips the prompt. Yes restarts at once with zero delay.
                            if (MessageBox.Show("You must restart your system for configuration." + Environment.NewLine + "Click Yes to restart now or No if you plan to manually restart later.", "",
                                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) == DialogResult.Yes)
                            {
                                Process.Start("ShutDown", "-r -t 0");
                            }
                        }
                    }
                    else
                    {
                        MessageBox.Show("This system is not supported.");
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is System.ComponentModel.Win32Exception)
            {
                MessageBox.Show(ex.Message, "Setup failed");
            }
            catch
            {
                // Any other exception also lands here, including WMI failures from
                // GetMonitorModel.
                MessageBox.Show("This system is not supported.");
            }
        }

        /// <summary>
        /// Returns the HardWareID of the first signed driver WMI reports in the MONITOR class, with
        /// "MONITOR\" removed, or an empty string when there is none.
        /// </summary>
        static String GetMonitorModel()
        {
            string model = "";
            using (ManagementObjectSearcher searcher = new
            ManagementObjectSearcher("root\\CIMV2",
            "Select * From Win32_PnPSignedDriver WHERE DeviceClass = 'MONITOR'"))
            {
                foreach (ManagementObject entity in searcher.Get())
                {
                    model = entity.GetPropertyValue("HardWareID").ToString().Replace("MONITOR\\", "");
                    // With several monitors, the one used depends on WMI's result order.
                    break;
                }
            }
            return model;
        }

        /// <summary>
        /// Starts the file hidden with the given arguments, blocks until it exits, and returns its
        /// exit code as text. Main ignores this result.
        /// </summary>
        static String ExecuteShellCommand(string fileToExecute, string commandLine)
        {
            ProcessStartInfo processStartInfo;
            Process process;
            processStartInfo = new ProcessStartInfo(fileToExecute, commandLine);
            processStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            process = Process.Start(processStartInfo);
            process.WaitForExit();
            return Convert.ToString(process.ExitCode);
        }
    }
}
