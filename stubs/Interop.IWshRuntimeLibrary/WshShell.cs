// Stand-in for the Windows Script Host interop types (IWshRuntimeLibrary): only the members Main calls.
// Both interfaces are taken through IDispatch (every automation object offers it) and their members are called
// by name, so the real WScript.Shell object does the work.
using System.Runtime.InteropServices;

namespace IWshRuntimeLibrary
{
    /// <summary>The WScript.Shell object.</summary>
    [ComImport]
    [Guid("00020400-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface WshShell
    {
        /// <summary>Opens (or prepares) the .lnk file at PathLink; returns an <see cref="IWshShortcut"/>.</summary>
        [return: MarshalAs(UnmanagedType.IDispatch)]
        object CreateShortcut(string PathLink);
    }

    /// <summary>A shell shortcut (.lnk) being edited; Save writes it.</summary>
    [ComImport]
    [Guid("00020400-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IWshShortcut
    {
        string TargetPath { get; set; }
        string Arguments { get; set; }
        string WorkingDirectory { get; set; }
        int WindowStyle { get; set; }
        string Description { get; set; }
        string IconLocation { get; set; }
        void Save();
    }
}
