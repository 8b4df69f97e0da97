using System.Runtime.InteropServices;

namespace Nail.WinUI;

/// <summary>
/// The unread count on Nail's taskbar button. A program without package identity has no badge
/// of its own, so the count is the button's overlay icon: a red disc with the number on it, drawn
/// here in a small pixel font, and "99+" past that.
/// </summary>
internal static class TaskbarBadge
{
    private const int Side = 16;

    // 0 to 9 and "+", three pixels wide and five high, read row by row from the top left.
    private static readonly int[] Glyphs = [0x7B6F, 0x2C97, 0x73E7, 0x73CF, 0x5BC9, 0x79CF, 0x79EF, 0x7249, 0x7BEF, 0x7BCF, 0x05D0];

    // Blue, green, red, alpha: white figures on Windows' red.
    private static readonly byte[] White = [255, 255, 255, 255], Red = [0x1C, 0x2B, 0xC4, 255];

    private static ITaskbarList3 taskbar;

    /// <summary>Shows this many unread on the window's taskbar button; none clears it.</summary>
    internal static void Show(nint window, int unread)
    {
        if (unread <= 0)
        {
            Clear(window);
            return;
        }
        var icon = CreateIcon(0, Side, Side, 1, 32, new byte[Side * Side / 8], Draw(unread > 99 ? "99+" : unread.ToString()));
        // The taskbar keeps a copy, so the icon goes as soon as it is handed over.
        try { Overlay(window, icon, unread == 1 ? "1 unread message" : unread + " unread messages"); }
        finally { DestroyIcon(icon); }
    }

    internal static void Clear(nint window) => Overlay(window, 0, null);

    // Before the taskbar has made the window's button, there is nothing to draw on; the next
    // count tries again.
    private static void Overlay(nint window, nint icon, string description)
    {
        try
        {
            if (taskbar == null)
            {
                taskbar = (ITaskbarList3)new TaskbarList();
                taskbar.HrInit();
            }
            taskbar.SetOverlayIcon(window, icon, description);
        }
        catch (Exception) { }
    }

    /// <summary>The disc with the label on it, as 32-bit top-down pixels.</summary>
    private static byte[] Draw(string label)
    {
        var pixels = new byte[Side * Side * 4];
        // One digit is drawn twice the size; two or three at the font's own.
        var scale = label.Length == 1 ? 2 : 1;
        var width = label.Length * 4 * scale - scale;
        int left = (Side - width) / 2, top = (Side - 5 * scale) / 2;
        for (var y = 0; y < Side; y++)
            for (var x = 0; x < Side; x++)
            {
                if ((x - 7.5) * (x - 7.5) + (y - 7.5) * (y - 7.5) > 64)
                    continue;
                int column = x - left, row = y - top, cell = column / scale % 4;
                var glyph = column >= 0 && column < width && row >= 0 && row < 5 * scale && cell < 3
                    ? Glyphs[label[column / (4 * scale)] == '+' ? 10 : label[column / (4 * scale)] - '0'] : 0;
                var lit = (glyph >> (14 - row / scale * 3 - cell) & 1) == 1;
                (lit ? White : Red).CopyTo(pixels, (y * Side + x) * 4);
            }
        return pixels;
    }

    [DllImport("user32.dll")]
    private static extern nint CreateIcon(nint instance, int width, int height, byte planes, byte bitsPerPixel, byte[] andBits, byte[] xorBits);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(nint icon);

    [ComImport, Guid("56FDF344-FD6D-11d0-958A-006097C9A090"), ClassInterface(ClassInterfaceType.None)]
    private class TaskbarList { }

    // Only the places before SetOverlayIcon matter; the methods standing in them are never called.
    [ComImport, Guid("EA1AFB91-9E28-4B86-90E9-9E9F8A5EEFAF"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ITaskbarList3
    {
        void HrInit();
        void AddTab();
        void DeleteTab();
        void ActivateTab();
        void SetActiveAlt();
        void MarkFullscreenWindow();
        void SetProgressValue();
        void SetProgressState();
        void RegisterTab();
        void UnregisterTab();
        void SetTabOrder();
        void SetTabActive();
        void ThumbBarAddButtons();
        void ThumbBarUpdateButtons();
        void ThumbBarSetImageList();
        void SetOverlayIcon(nint window, nint icon, [MarshalAs(UnmanagedType.LPWStr)] string description);
    }
}
