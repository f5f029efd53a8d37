// Replacement for the WinApi library (a thin Win32 window toolkit), which no registry serves: only
// the members Setup calls, built on WinForms so the window, its label and its message loop work
// wherever WinForms does. Window handles are the WinForms controls' handles.
using System.Runtime.InteropServices;
using WinApi.User32;

namespace WinApi.User32
{
    [Flags]
    public enum WindowStyles : uint
    {
        WS_THICKFRAME = 0x00040000,
        WS_VISIBLE = 0x10000000,
        WS_CHILD = 0x40000000,
    }

    public enum WM : uint
    {
        CLOSE = 0x0010,
        SETFONT = 0x0030,
    }

    public static class User32Methods
    {
        private const int GWL_STYLE = -16;
        private const nint WS_MAXIMIZEBOX = 0x00010000, WS_MINIMIZEBOX = 0x00020000, WS_SYSMENU = 0x00080000, WS_CAPTION = 0x00C00000;

        /// <summary>GWL_STYLE only: the caption buttons of the window's form.</summary>
        public static nint GetWindowLongPtr(IntPtr hWnd, int nIndex)
        {
            var form = Control.FromHandle(hWnd) as Form;
            // Indexes other than GWL_STYLE give 0 here, and the style holds only the caption,
            // system-menu, minimize and maximize bits worked out from the form, unlike Win32,
            // which returns the value stored at that index, including bits such as WS_VISIBLE.
            if (nIndex != GWL_STYLE || form == null)
                return 0;
            return WS_CAPTION | (form.ControlBox ? WS_SYSMENU : 0) | (form.MinimizeBox ? WS_MINIMIZEBOX : 0) | (form.MaximizeBox ? WS_MAXIMIZEBOX : 0);
        }

        public static nint SetWindowLongPtr(IntPtr hWnd, int nIndex, nint dwNewLong)
        {
            var previous = GetWindowLongPtr(hWnd, nIndex);
            if (nIndex == GWL_STYLE && Control.FromHandle(hWnd) is Form form)
            {
                // Only the system-menu, minimize and maximize bits of the new value take effect
                // and other indexes change nothing, unlike Win32, which stores the whole new
                // value.
                form.Invoke(new Action(() =>
                {
                    form.ControlBox = (dwNewLong & WS_SYSMENU) != 0;
                    form.MinimizeBox = (dwNewLong & WS_MINIMIZEBOX) != 0;
                    form.MaximizeBox = (dwNewLong & WS_MAXIMIZEBOX) != 0;
                }));
            }
            return previous;
        }

        /// <summary>WM_CLOSE closes the window on its own thread; callable from any thread.</summary>
        public static bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam)
        {
            if (Control.FromHandle(hWnd) is not Form form || form.IsDisposed)
                return false;
            // Messages other than WM_CLOSE are dropped yet still report true, unlike Win32, which
            // queues any message for the window.
            if (msg == (uint)WM.CLOSE)
                form.BeginInvoke(new Action(form.Close));
            return true;
        }

        /// <summary>WM_SETFONT gives the control the font of the handle.</summary>
        public static IntPtr SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam)
        {
            // Only WM_SETFONT has an effect, its redraw flag in lParam is ignored, and zero is
            // always returned, unlike Win32, which delivers any message to the window procedure
            // and returns its result.
            if (msg == (uint)WM.SETFONT && wParam != IntPtr.Zero && Control.FromHandle(hWnd) is Control control)
                control.Font = Font.FromHfont(wParam);
            return IntPtr.Zero;
        }
    }
}

namespace WinApi.Gdi32
{
    /// <summary>The LOGFONT layout.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public class FontInfo
    {
        public int lfHeight;
        public int lfWidth;
        public int lfEscapement;
        public int lfOrientation;
        public int lfWeight;
        public byte lfItalic;
        public byte lfUnderline;
        public byte lfStrikeOut;
        public byte lfCharSet;
        public byte lfOutPrecision;
        public byte lfClipPrecision;
        public byte lfQuality;
        public byte lfPitchAndFamily;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string lfFaceName;
    }
}

namespace WinApi.Windows
{
    using WinApi.Windows.Controls;

    public class EventLoop
    {
        public EventLoop(object state)
        {
        }

        /// <summary>Runs the message loop until the window is closed.</summary>
        public int Run(Window window)
        {
            Application.Run(window.Form);
            return 0;
        }
    }
}

namespace WinApi.Windows.Controls
{
    public class Window : IDisposable
    {
        internal Window(Form form) => Form = form;

        internal Form Form { get; }

        /// <summary>Once the window is closed, a handle that no window has (as a stale Win32 handle).</summary>
        public IntPtr Handle => Form.IsDisposed ? IntPtr.Zero : Form.Handle;

        public static Window Create(string text)
        {
            var window = new Window(new Form { Text = text, StartPosition = FormStartPosition.CenterScreen, FormBorderStyle = FormBorderStyle.FixedDialog, ShowInTaskbar = true });
            _ = window.Handle;
            return window;
        }

        public bool SetSize(int width, int height)
        {
            Form.Size = new Size(width, height);
            return true;
        }

        public bool Show()
        {
            Form.Show();
            return true;
        }

        public void Dispose() => Form.Dispose();
    }

    public class StaticBox
    {
        private StaticBox(Label label) => Label = label;

        internal Label Label { get; }

        public IntPtr Handle => Label.Handle;

        public static StaticBox Create(string text, WindowStyles styles, object createParams, int x, int y, int width, int height, IntPtr hParent)
        {
            var label = new Label
            {
                Text = text,
                Bounds = new Rectangle(x, y, width, height),
                Visible = (styles & WindowStyles.WS_VISIBLE) != 0,
                BorderStyle = (styles & WindowStyles.WS_THICKFRAME) != 0 ? BorderStyle.Fixed3D : BorderStyle.None,
            };
            Control.FromHandle(hParent)?.Controls.Add(label);
            return new StaticBox(label);
        }
    }
}
