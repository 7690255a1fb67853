using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace ModOptions;

/// <summary>
/// The dialog thread's half of <see cref="FileDialog"/>: the owner window, the OPENFILENAMEW call, and the
/// hand-back of the pick.
/// </summary>
internal static partial class FileDialog
{
    /// <summary>
    /// Runs on the dialog's own STA thread. The dialog is owned by an invisible topmost window laid over the game's,
    /// so it opens in front of the game and centred on it rather than behind a full-screen window.
    /// </summary>
    private static void Show(IntPtr gameWindow, string title, string? initialPath, string filter, Action<string> onPicked)
    {
        var owner = IntPtr.Zero;
        var filterText = IntPtr.Zero;
        var file = IntPtr.Zero;
        var titleText = IntPtr.Zero;
        var folderText = IntPtr.Zero;
        try
        {
            // Without the game's rectangle the owner is a zero-size window at the origin; the dialog still opens.
            GetWindowRect(gameWindow, out var rect);
            owner = CreateWindowExW(WS_EX_TOPMOST | WS_EX_TOOLWINDOW, "STATIC", string.Empty, WS_POPUP,
                                    rect.Left, rect.Top, rect.Right - rect.Left, rect.Bottom - rect.Top,
                                    IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            SetForegroundWindow(owner);
            // The game hides the cursor; this thread's count is raised so it shows over the dialog.
            ShowCursor(true);

            filterText = Marshal.StringToHGlobalUni(filter);
            titleText = Marshal.StringToHGlobalUni(title);
            folderText = Marshal.StringToHGlobalUni(InitialFolder(initialPath));
            // Zeroed, so the dialog starts with an empty file name.
            file = Marshal.AllocHGlobal(MaxPath * sizeof(char));
            Marshal.Copy(new byte[MaxPath * sizeof(char)], 0, file, MaxPath * sizeof(char));

            var ofn = new OpenFileName
            {
                lStructSize = Marshal.SizeOf<OpenFileName>(),
                hwndOwner = owner,
                lpstrFilter = filterText,
                nFilterIndex = 1,
                lpstrFile = file,
                nMaxFile = MaxPath,
                lpstrInitialDir = folderText,
                lpstrTitle = titleText,
                Flags = OFN_NOCHANGEDIR | OFN_PATHMUSTEXIST | OFN_FILEMUSTEXIST | OFN_EXPLORER | OFN_DONTADDTORECENT,
            };

            if (GetOpenFileNameW(ref ofn))
            {
                var picked = Marshal.PtrToStringUni(file);
                // Back on the game's thread, where the setting may be written.
                if (!string.IsNullOrEmpty(picked))
                {
                    MainThread.Post(() => onPicked(picked));
                }
            }
            else if (CommDlgExtendedError() is var error and not 0)
            {
                // 0 is a plain Cancel; anything else is a failure worth a line in the log.
                Plugin.Log.LogWarning($"The file dialog failed (error 0x{error:X}).");
            }

            ShowCursor(false);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"The file dialog failed: {ex}");
        }
        finally
        {
            Marshal.FreeHGlobal(filterText);
            Marshal.FreeHGlobal(file);
            Marshal.FreeHGlobal(titleText);
            Marshal.FreeHGlobal(folderText);
            if (owner != IntPtr.Zero)
            {
                DestroyWindow(owner);
            }

            // Released last, so a second dialog can open only once this one is gone.
            Interlocked.Exchange(ref _open, 0);
        }
    }

    /// <summary>
    /// The folder the dialog opens in: the folder itself, or the folder of a file path.
    /// </summary>
    private static string InitialFolder(string? path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return string.Empty;
        }

        return System.IO.Directory.Exists(path) ? path : System.IO.Path.GetDirectoryName(path) ?? string.Empty;
    }
}
