/*
 * Holds settings shared across the launcher: the setup program's name, the executing assembly's
 * folder (looked up on first use and then kept), and a per-program folder under the user's temp
 * path. The temp folder is created when it is found missing, and any failure to create it is
 * logged through Log.
 */
using System;
using System.IO;
using System.Reflection;

namespace LaunchPortal
{
    public static class Constants
    {
        public const string InstallationProgramName = "Zalrevel Simulation Setup Assistant";

        /// <summary>
        /// Stays null until ExecutingAssemblyPath is first read, then holds the directory part of
        /// the executing assembly's location.
        /// </summary>
        private static string executingAssemblyPath;

        public static string ExecutingAssemblyPath
        {
            get
            {
                if (executingAssemblyPath == null)
                {
                    executingAssemblyPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                }

                return executingAssemblyPath;
            }
        }

        public static string TmpPath
        {
            get
            {
                // With a temp path of C:\Temp\, this gives C:\Temp\Zalrevel Simulation Setup
                // Assistant.
                var folder = Path.Combine(Path.GetTempPath(), InstallationProgramName);

                if (!Directory.Exists(folder))
                {
                    try
                    {
                        Directory.CreateDirectory(folder);
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, $"Error creating tmp folder {folder}");
                    }
                }

                // Returned even when creation failed, so callers may get a path that does not
                // exist.
                return folder;
            }
        }
    }
}
