/*
 * Embeds another window inside a host window through user32 calls. Attach turns the window into a
 * visible child, reparents it, checks that this worked and fits it to the host's client area.
 * ResizeChild later keeps it sized to the host. Both methods clamp width and height to at least 1.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Sm64DecompLevelViewer.Rendering
{
    internal sealed class ActorViewportPanel : Panel
    {
        [DllImport("user32.dll", SetLastError = true)]
        private static extern nint SetParent(nint child, nint parent);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int SetWindowLong(nint window, int index, int value);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetWindowPos(nint window, nint after, int x, int y,
            int width, int height, uint flags);

        [DllImport("user32.dll")]
        private static extern nint GetParent(nint window);

        public static void Attach(nint window, nint parent, int width, int height)
        {
            // The insert-after handle passed below is 0, and noZOrder tells the call to ignore it.
            const uint noZOrder = 0x0004, frameChanged = 0x0020;
            SetWindowLong(window, -16, 0x56000000); // WS_CHILD + WS_VISIBLE + WS_CLIPSIBLINGS + WS_CLIPCHILDREN
            // Reading the parent back after this call confirms the reparenting. GetParent does not
            // set the saved error, so the error code reported comes from this SetParent call.
            SetParent(window, parent);
            if (GetParent(window) != parent)
                throw new Win32Exception(Marshal.GetLastWin32Error(),
                    "Unable to embed the actor preview. Try the separate 3D view.");
            // frameChanged makes the window re-apply its frame after the style change above. The
            // position 0,0 places it at the host's top-left corner.
            SetWindowPos(window, 0, 0, 0, Math.Max(1, width), Math.Max(1, height),
                noZOrder | frameChanged);
        }

        public static void ResizeChild(nint window, int width, int height)
        {
            // noActivate keeps resizing from stealing focus from the host.
            const uint noZOrder = 0x0004, noActivate = 0x0010;
            SetWindowPos(window, 0, 0, 0, Math.Max(1, width), Math.Max(1, height),
                noZOrder | noActivate);
        }
    }
}
