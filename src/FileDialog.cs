/*
 * Opens the Windows common Open dialog through comdlg32 on its own STA background thread, because
 * that call blocks until the user closes the dialog. PickFile refuses on other platforms or while
 * the _open flag is set. Otherwise it builds the double-null-terminated filter string, reads the
 * game window on the calling thread and starts the dialog thread. The interop structs and imports
 * mirror their Win32 declarations, so their field order and field types must stay as they are.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace ModOptions;

/// <summary>
/// A native Windows file picker, run in its own thread.
/// </summary>
/// <remarks>
/// The dialog runs on its own thread so the game keeps running while it is open, and the result comes
/// back through <see cref="MainThread"/>.
/// </remarks>
internal static partial class FileDialog
{
    /// <summary>
    /// Sequential Unicode layout that matches OPENFILENAMEW field for field; reordering or retyping
    /// any field shifts every later one and breaks the call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct OpenFileName
    {
        public int lStructSize;
        public IntPtr hwndOwner;
        public IntPtr hInstance;
        public IntPtr lpstrFilter;
        public IntPtr lpstrCustomFilter;
        public int nMaxCustFilter;
        public int nFilterIndex;
        public IntPtr lpstrFile;
        public int nMaxFile;
        public IntPtr lpstrFileTitle;
        public int nMaxFileTitle;
        public IntPtr lpstrInitialDir;
        public IntPtr lpstrTitle;
        public int Flags;
        public short nFileOffset;
        public short nFileExtension;
        public IntPtr lpstrDefExt;
        public IntPtr lCustData;
        public IntPtr lpfnHook;
        public IntPtr lpTemplateName;
        public IntPtr pvReserved;
        public int dwReserved;
        public int FlagsEx;
    }

    [DllImport("comdlg32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool GetOpenFileNameW(ref OpenFileName ofn);

    [DllImport("comdlg32.dll")]
    private static extern int CommDlgExtendedError();

    [DllImport("user32.dll")]
    private static extern IntPtr GetActiveWindow();

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(IntPtr window, out Rect rect);

    /// <summary>
    /// Same layout as the Win32 RECT, which GetWindowRect fills in screen coordinates.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Rect
    {
        public int Left, Top, Right, Bottom;
    }

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr CreateWindowExW(int exStyle, string className, string windowName, int style,
                                                 int x, int y, int width, int height,
                                                 IntPtr parent, IntPtr menu, IntPtr instance, IntPtr param);

    [DllImport("user32.dll")]
    private static extern bool DestroyWindow(IntPtr window);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr window);

    [DllImport("user32.dll")]
    private static extern int ShowCursor(bool show);

    /// <summary>
    /// Path buffer size in characters: 32 * 1024 = 32768, far above the classic 260-character path
    /// limit.
    /// </summary>
    private const int MaxPath = 32 * 1024;

    private const int OFN_NOCHANGEDIR    = 0x00000008;
    private const int OFN_PATHMUSTEXIST  = 0x00000800;
    private const int OFN_FILEMUSTEXIST  = 0x00001000;
    private const int OFN_EXPLORER       = 0x00080000;
    private const int OFN_DONTADDTORECENT = 0x02000000;

    /// <summary>
    /// WS_POPUP has its top bit set, so it only fits an int through an unchecked cast, which makes
    /// it negative.
    /// </summary>
    private const int WS_POPUP = unchecked((int)0x80000000);

    private const int WS_EX_TOPMOST = 0x00000008;
    private const int WS_EX_TOOLWINDOW = 0x00000080;

    /// <summary>
    /// Dialog-open flag: 0 when free and 1 once PickFile has claimed it.
    /// </summary>
    private static int _open;

    /// <summary>Shows an Open dialog. Returns false if another one is already open.</summary>
    internal static bool PickFile(string title, string? initialPath,
                                  IReadOnlyList<(string name, string pattern)> filters,
                                  Action<string> onPicked)
    {
        if (!OperatingSystem.IsWindows())
        {
            Plugin.Log.LogWarning("The file picker is only available on Windows.");
            return false;
        }

        // Swaps in 1 atomically and checks the old value, so when two callers race, only the first
        // sees 0 and goes on.
        if (Interlocked.Exchange(ref _open, 1) != 0)
        {
            return false;
        }

        var filterText = BuildFilter(filters);
        // GetActiveWindow only sees windows of the calling thread's message queue, so it is read
        // here; the new thread owns no windows and would find none.
        var gameWindow = GetActiveWindow();
        var thread = new Thread(() => Show(gameWindow, title, initialPath, filterText, onPicked))
        {
            IsBackground = true,
            Name = "ModOptions file dialog",
        };
        // Common dialogs rely on COM and need a single-threaded apartment, which must be set
        // before Start.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return true;
    }

    private static string BuildFilter(IReadOnlyList<(string name, string pattern)> filters)
    {
        if (filters.Count == 0)
        {
            // With no filters there is a single "All files" entry, and the trailing extra null
            // ends the list.
            return "All files (*.*)\0*.*\0\0";
        }

        var sb = new StringBuilder();
        foreach (var (name, pattern) in filters)
        {
            // Each filter becomes a display text and a pattern, each null-terminated: ("Images",
            // "*.png") gives "Images (*.png)", null, "*.png", null.
            sb.Append(name).Append(" (").Append(pattern).Append(")\0").Append(pattern).Append('\0');
        }

        // Windows reads the list until two nulls in a row, so this final null closes it.
        return sb.Append('\0').ToString();
    }
}
