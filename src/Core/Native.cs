using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Wherefrom.Core
{
    /// <summary>
    /// The Windows calls. Each one that fails gives null (or the plain fallback), except the
    /// folder picker, whose failure the window shows.
    /// </summary>
    public static class Native
    {
        public static string DownloadsFolder()
        {
            try
            {
                var id = new Guid("374DE290-123F-4565-9164-39C4925E467B"); // FOLDERID_Downloads
                if (SHGetKnownFolderPath(ref id, 0, IntPtr.Zero, out var p) == 0)
                {
                    try { return Marshal.PtrToStringUni(p); }
                    finally { Marshal.FreeCoTaskMem(p); }
                }
            }
            catch { }
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        }

        /// <summary>
        /// "path:stream" is the NTFS stream on Windows; elsewhere it is a file of that name beside
        /// the path, which is how the tests give a file a record.
        /// </summary>
        public static string ReadStream(string path, string stream, int max)
        {
            try
            {
                using (var s = new FileStream(path + ":" + stream, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    var buf = new byte[Math.Min(max, s.Length)];
                    int n = 0, got;
                    while (n < buf.Length && (got = s.Read(buf, n, buf.Length - n)) > 0) n += got;
                    using (var r = new StreamReader(new MemoryStream(buf, 0, n), Encoding.UTF8, true))
                        return r.ReadToEnd();
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Where a folder really is, past junctions, links and subst or mapped drives; null on any
        /// failure.
        /// </summary>
        public static string FinalPath(string path)
        {
            try
            {
                using (var h = CreateFileW(path, 0, 7, IntPtr.Zero, 3, 0x02000000, IntPtr.Zero)) // share all, OPEN_EXISTING, BACKUP_SEMANTICS
                {
                    if (h.IsInvalid) return null;
                    var buf = new StringBuilder(1024);
                    var n = GetFinalPathNameByHandleW(h, buf, (uint)buf.Capacity, 0);
                    if (n >= buf.Capacity) { buf = new StringBuilder((int)n + 1); n = GetFinalPathNameByHandleW(h, buf, (uint)buf.Capacity, 0); }
                    if (n == 0 || n >= buf.Capacity) return null;
                    var s = buf.ToString();
                    if (s.StartsWith(@"\\?\UNC\")) return @"\\" + s.Substring(8);
                    if (s.StartsWith(@"\\?\")) return s.Substring(4);
                    return s;
                }
            }
            catch { return null; }
        }

        /// <summary>The file a shortcut points at, read by the shell itself; null when it has none.</summary>
        public static string LinkTarget(string lnk)
        {
            object link = null;
            try
            {
                link = new ShellLink();
                ((IPersistFile)link).Load(lnk, 0);
                var buf = new StringBuilder(1024);
                ((IShellLinkW)link).GetPath(buf, buf.Capacity, IntPtr.Zero, 0);
                return buf.Length == 0 ? null : buf.ToString();
            }
            catch { return null; }
            finally { if (link != null) Marshal.ReleaseComObject(link); }
        }

        /// <summary>The chosen folder, or null when the picker is cancelled. Any other failure throws.</summary>
        public static string PickFolder(IntPtr owner, string initial, string title)
        {
            var dlg = (IFileOpenDialog)new FileOpenDialog();
            try
            {
                dlg.GetOptions(out var fos);
                dlg.SetOptions(fos | 0x20 | 0x40); // FOS_PICKFOLDERS | FOS_FORCEFILESYSTEM
                dlg.SetTitle(title);
                if (!string.IsNullOrEmpty(initial) && Directory.Exists(initial))
                {
                    var iid = typeof(IShellItem).GUID;
                    if (SHCreateItemFromParsingName(initial, IntPtr.Zero, ref iid, out var start) == 0) dlg.SetFolder(start);
                }
                var hr = dlg.Show(owner);
                if (hr == unchecked((int)0x800704C7)) return null; // HRESULT_FROM_WIN32(ERROR_CANCELLED)
                Marshal.ThrowExceptionForHR(hr);
                dlg.GetResult(out var item);
                item.GetDisplayName(0x80058000, out var path); // SIGDN_FILESYSPATH
                return path;
            }
            finally { Marshal.ReleaseComObject(dlg); }
        }

        [DllImport("shell32.dll")]
        static extern int SHGetKnownFolderPath(ref Guid id, uint flags, IntPtr token, out IntPtr path);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        static extern int SHCreateItemFromParsingName(string path, IntPtr bindContext, ref Guid iid, out IShellItem item);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern SafeFileHandle CreateFileW(string name, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern uint GetFinalPathNameByHandleW(SafeFileHandle file, StringBuilder path, uint size, uint flags);

        [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
        class ShellLink { }

        [ComImport, Guid("000214F9-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IShellLinkW
        {
            // Only GetPath is called; it is first in the interface.
            void GetPath([MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int size, IntPtr findData, uint flags);
        }

        [ComImport, Guid("DC1C5A9C-E88A-4DDE-A5A1-60F82A20AEF7")]
        class FileOpenDialog { }

        // IModalWindow and IFileDialog in vtable order, up to the last one called.
        [ComImport, Guid("D57C7288-D4AD-4768-BE02-9D969532D960"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IFileOpenDialog
        {
            [PreserveSig] int Show(IntPtr owner);
            void SetFileTypes(uint count, IntPtr specs);
            void SetFileTypeIndex(uint index);
            void GetFileTypeIndex(out uint index);
            void Advise(IntPtr events, out uint cookie);
            void Unadvise(uint cookie);
            void SetOptions(uint fos);
            void GetOptions(out uint fos);
            void SetDefaultFolder(IShellItem item);
            void SetFolder(IShellItem item);
            void GetFolder(out IShellItem item);
            void GetCurrentSelection(out IShellItem item);
            void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string name);
            void GetFileName([MarshalAs(UnmanagedType.LPWStr)] out string name);
            void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string title);
            void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string text);
            void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string label);
            void GetResult(out IShellItem item);
        }

        [ComImport, Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IShellItem
        {
            void BindToHandler(IntPtr bindContext, ref Guid handler, ref Guid iid, out IntPtr result);
            void GetParent(out IShellItem parent);
            void GetDisplayName(uint form, [MarshalAs(UnmanagedType.LPWStr)] out string name);
        }
    }
}
