/*
 * Splits a command-line string into arguments through the shell32 CommandLineToArgvW function. The
 * managed wrapper reads each returned native string pointer into a .NET string array, then
 * releases the native block with LocalFree. It also declares a message-handler delegate type for
 * window-message callbacks.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security;

namespace Microsoft.Shell
{
    [SuppressUnmanagedCodeSecurity]
    internal static class NativeMethods
    {
        public delegate IntPtr MessageHandler(WM uMsg, IntPtr wParam, IntPtr lParam, out bool handled);


        [DllImport("shell32.dll", EntryPoint = "CommandLineToArgvW", CharSet = CharSet.Unicode)]
        static extern IntPtr _CommandLineToArgvW([MarshalAs(UnmanagedType.LPWStr)] string cmdLine, out int numArgs);

        [DllImport("kernel32.dll", EntryPoint = "LocalFree", SetLastError = true)]
        static extern IntPtr _LocalFree(IntPtr hMem);

        public static string[] CommandLineToArgvW(string cmdLine)
        {
            IntPtr argv  = IntPtr.Zero;
            try {
                int numArgs = 0;
                
                // Get the pointer    
                argv = _CommandLineToArgvW(cmdLine, out numArgs);
                // A zero pointer means the native call failed. The parameterless Win32Exception
                // picks up the last Win32 error code.
                if (argv == IntPtr.Zero) {
                    throw new Win32Exception();
                }  
                var result = new string[numArgs];
    
                for (int i = 0; i < numArgs; i++)
                {
                    // argv is an array of numArgs pointers, so entry i sits at i times the pointer
                    // size. On a 64-bit process, entry 2 is read at byte offset 16.
                    IntPtr currArg = Marshal.ReadIntPtr(argv, i * Marshal.SizeOf(typeof(IntPtr)));
                    result[i] = Marshal.PtrToStringUni(currArg);
                }    
                return result;    

            } finally {
                // Runs on both return and throw, so the buffer from CommandLineToArgvW is released
                // after the strings have been copied into managed memory.
                _LocalFree(argv);
            } 
        }

    }
}
