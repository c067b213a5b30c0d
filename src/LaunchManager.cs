/*
 * Starts external programs for the launcher and brings their windows to the front. One path
 * resolves an application inside an installation known to UnifiedTools.InstallationManager and can
 * keep the main window disabled until that process exits. Another path runs on the thread pool and
 * handles special cases: text files that hold a command line, language arguments for the profile
 * editor, a maximized window for the viewer, a single running instance, and elevation requested by
 * a "tryelevate@" marker. LaunchHttp opens URLs and PDFs through the shell. Every path ends in
 * BringProcessToFront, which waits briefly for the new process to go idle and then forces its
 * window forward.
 */
using Lleap.Common.Abstractions;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using LaunchPortal.Helpers;
using Lleap.Ui.Base.Helpers;
using UnifiedTools;

namespace LaunchPortal
{
    public static class LaunchManager
    {

        /// <summary>
        /// Runs on the caller's thread. When waitForProcess is set, it uses the WPF dispatcher to
        /// disable the main window so the user cannot act until the process exits.
        /// </summary>
        public static void Launch(InstallationManager.InstallationEnum installation, string app, string commandlineArgs, bool waitForProcess=false)
        {             
            // The app path is relative to the chosen installation's InstallPath. For example,
            // InstallPath C:\Prog\X with app bin\a.exe gives C:\Prog\X\bin\a.exe.
            string fullPath = Path.Combine(UnifiedTools.InstallationManager.Instance.GetInstallation(installation).InstallPath, app);

            var psi = new ProcessStartInfo(fullPath, commandlineArgs);

            // Working directory is the executable's own folder, so relative paths the program uses
            // resolve next to it.
            psi.WorkingDirectory = Path.GetDirectoryName(fullPath);
            
            if (fullPath.Contains("SonoSimController"))
            {
                Log.Info(  "Launching SonoSimController");
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                psi.CreateNoWindow = true;
            }
            
            try
            {
                if (waitForProcess)
                {
                    System.Windows.Application.Current.Dispatcher.Invoke(new Action(() => { System.Windows.Application.Current.MainWindow.IsEnabled = false; }));
                }

                // BringProcessToFront blocks here for up to five seconds before waiting for exit
                // is handed off.
                Process proc = Process.Start(psi);
                
                BringProcessToFront(proc);

                if (waitForProcess)
                {

                    // Waiting for exit on a pool thread keeps the UI thread free. Re-enabling goes
                    // back through the dispatcher because the window belongs to the UI thread.
                    Task.Run(() =>
                    {
                        proc.WaitForExit();

                        System.Windows.Application.Current.Dispatcher.Invoke(new Action(() => { System.Windows.Application.Current.MainWindow.IsEnabled = true; }));
                    });
                    
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "Exception");
                // Re-enables the window in case it was disabled before Process.Start threw.
                System.Windows.Application.Current.Dispatcher.Invoke(new Action(() => { System.Windows.Application.Current.MainWindow.IsEnabled = true; }));
            }
        }

        /// <summary>
        /// Returns as soon as the work is queued. Startup, focusing and errors all happen on a
        /// thread-pool thread and are only logged, never reported to the caller. commandlineArgs
        /// may be replaced for the profile editor.
        /// </summary>
        public static void Launch(IApplicationHandler handler, string fullAppPath, string commandlineArgs, bool disableMultipleLaunches = false)
        {
            try
            {
                if (handler != null)
                {
                    handler.Minimize();
                }

                ThreadPool.QueueUserWorkItem(o =>
                {
                    try
                    {
                        // A .txt target is read as a command line, not opened as a document. The
                        // first word (see NextWord) becomes the program and the rest become its
                        // arguments. For example, the content notepad.exe a.log gives program
                        // notepad.exe and args a.log.
                        if (fullAppPath.ToLower().EndsWith(".txt"))
                        {
                            var fileContent = File.ReadAllText(fullAppPath).Trim();

                            var program = NextWord(fileContent);

                            var args = fileContent.Substring(program.Length).Trim();

                            var psiSpecial = new ProcessStartInfo(program, args);

                            psiSpecial.WorkingDirectory = Path.GetDirectoryName(fullAppPath);

                            var procSpecial = Process.Start(psiSpecial);

                            BringProcessToFront(procSpecial);
                        }
                        else
                        {
                            if (fullAppPath.EndsWith("profileeditor.exe", StringComparison.InvariantCultureIgnoreCase))
                            {
                                // For the profile editor, the caller's arguments are always
                                // replaced: with lang:<value> when the Instructor Application's
                                // selected language entry is set, otherwise with an empty string.
                                var language = UnifiedTools.InstallationManager.Instance.GetInstallation(UnifiedTools.InstallationManager.InstallationEnum.InstructorApplication).GetProductRegistryEntry(Path.Combine("Languages", "Instructor Application"), "Selected");

                                if (!string.IsNullOrEmpty(language))
                                    commandlineArgs = "lang:" + language;
                                else
                                    commandlineArgs = "";

                            }

                            var psi = new ProcessStartInfo(fullAppPath, commandlineArgs);

                            if (fullAppPath.ToLower().Contains("simviewer.exe"))
                            {
                                psi.WindowStyle = ProcessWindowStyle.Maximized;
                            }

                            // The "tryelevate@" marker is removed only for the working directory
                            // here. It stays in psi.FileName until the elevation branch below.
                            psi.WorkingDirectory = Path.GetDirectoryName(fullAppPath.Replace("tryelevate@", ""));

                            if (fullAppPath.Contains("SonoSimController"))
                            {
                                Log.Info("Launching SonoSimController");
                                psi.CreateNoWindow = false;
                                psi.WindowStyle = ProcessWindowStyle.Hidden;
                            }

                            try
                            {
                                if (disableMultipleLaunches)
                                {
                                    // Matches on the file name without extension, so any running
                                    // process with that name counts, wherever it was started from.
                                    // If one is found, the first match is focused and nothing new
                                    // starts.
                                    var runningProcesses = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(psi.FileName));

                                    if (runningProcesses != null && runningProcesses.Length > 0)
                                    {
                                        BringProcessToFront(runningProcesses[0]);
                                        return;
                                    }
                                }
                            }
                            catch (Exception ex)
                            {

                            }

                            Process proc = null;

                            // A "tryelevate@" marker anywhere in the path asks for the runas verb.
                            // If that fails for a reason other than a declined prompt, the same
                            // start info is retried with no verb.
                            if (psi.FileName.Contains("tryelevate@"))
                            {
                                psi.FileName = psi.FileName.Replace("tryelevate@", "");

                                try
                                {
                                    psi.Verb = "runas";
                                    proc = Process.Start(psi);
                                }
                                catch (Exception ex)
                                {
                                    // If the user declines the elevation prompt (ERROR_CANCELLED, 1223), nothing starts;
                                    // any other failure retries without elevation.
                                    if (!(ex is System.ComponentModel.Win32Exception win32 && win32.NativeErrorCode == 1223))
                                    {
                                        psi.Verb = "";
                                        proc = Process.Start(psi);
                                    }
                                }
                            }
                            else
                            {
                                proc = Process.Start(psi);
                            }

                            // When elevation was declined, proc is still null here.
                            // BringProcessToFront then fails inside its own try and does nothing.
                            BringProcessToFront(proc);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "Exception");
                    }
                });
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Returns the program part of a command line. With no quote, it is the text up to the
        /// first space, or the whole row if there is no space. With a quote, it is the span from
        /// the first quote to the next quote, quotes included. For example, "C:\a b\x.exe" -f
        /// returns "C:\a b\x.exe" with its quotes. An unmatched quote returns the whole row.
        /// </summary>
        private static string NextWord(string row)
        {
            int openQuote = row.IndexOf("\"");

            if (openQuote < 0)
            {
                // No quotes
                int space = row.IndexOf(" ");

                if (space < 0)
                {
                    // no space
                    return row;
                }

                // has space, take the file part
                return row.Substring(0, space);

            }

            int closeQuote = row.IndexOf("\"", openQuote + 1);

            if (closeQuote < 0)
            {
                return row;
            }

            return row.Substring(openQuote, closeQuote - openQuote + 1);
        }

        public static void LaunchHttp(string url)
        {
            try
            {
                // PDF links are opened only when the registry reports Windows major version 10, by
                // prefixing the microsoft-edge: scheme. On other versions the method returns
                // without opening anything.
                if (url.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                {
                    var currentVersion = Lleap.Common.Abstractions.RegistryAccessor.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentMajorVersionNumber", null);

                    if (currentVersion != null && currentVersion is int && (int)currentVersion == 10)
                    {
                        url = "microsoft-edge:" + url;

                        Process.Start(new ProcessStartInfo(url));
                    }

                    return;
                }

                // Minimizes the launcher before a non-PDF URL opens, so the browser is not hidden
                // behind it.
                System.Windows.Application.Current.MainWindow.WindowState = System.Windows.WindowState.Minimized;

                var proc = Process.Start(new ProcessStartInfo(url));

                BringProcessToFront(proc);
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Shows a wait cursor while waiting up to 5000 ms for the process to reach an idle input
        /// state, then forces its window forward. Any exception is swallowed, including one from a
        /// null process or from a process that has no message loop.
        /// </summary>
        public static void BringProcessToFront(Process proc)
        {
            try
            {
                using (var waitCursor = new WaitCursor())
                {
                    proc.WaitForInputIdle(5000);

                    WindowHelper.ForceAppForeground(proc);
                }
            }
            catch (Exception ex)
            {

            }
        }
        
    }
}
