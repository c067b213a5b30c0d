using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace IWshRuntimeLibrary
{
    // Only CreateShortcut is declared, so the calls go through IDispatch by DispId (a vtable
    // interface would need every slot before it).
    [ComImport]
    [Guid("F935DC21-1CF0-11D0-ADB9-00C04FD58A0B")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [TypeIdentifier]
    public interface IWshShell
    {
        /// <summary>
        /// Calls are routed by DispId 1002. The returned IDispatch object can be cast to
        /// IWshShortcut.
        /// </summary>
        [DispId(1002)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.IDispatch)]
        object CreateShortcut([In][MarshalAs(UnmanagedType.BStr)] string PathLink);
    }

    // "new WshShell()" creates the WScript.Shell object.
    [ComImport]
    [Guid("F935DC21-1CF0-11D0-ADB9-00C04FD58A0B")]
    [CoClass(typeof(WshShellClass))]
    public interface WshShell : IWshShell
    {
    }

    /// <summary>
    /// The coclass behind new WshShell(). Only its GUID is used, so it declares no members.
    /// </summary>
    [ComImport]
    [Guid("72C24DD5-D70A-438B-8A42-98424B88AFB8")]
    public class WshShellClass
    {
    }
}
