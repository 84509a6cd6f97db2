using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace GaldaVex.Lib
{
    /// <summary>
    /// A hidden top-level window of its own class, so that another process finds it with
    /// FindWindow(className, ...) and sends it messages. Each message it gets is raised as WndProc.
    /// </summary>
    public sealed class MessageReceiver : IDisposable
    {
        public sealed class MessageEventArgs : EventArgs
        {
            public uint Message { get; private set; }
            public IntPtr wParam { get; private set; }
            public IntPtr lParam { get; private set; }

            public MessageEventArgs(uint message, IntPtr wParam, IntPtr lParam)
            {
                Message = message;
                this.wParam = wParam;
                this.lParam = lParam;
            }
        }

        public event EventHandler<MessageEventArgs> WndProc;

        private delegate IntPtr WndProcCallback(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WNDCLASS
        {
            public uint style;
            public WndProcCallback lpfnWndProc;
            public int cbClsExtra;
            public int cbWndExtra;
            public IntPtr hInstance;
            public IntPtr hIcon;
            public IntPtr hCursor;
            public IntPtr hbrBackground;
            public string lpszMenuName;
            public string lpszClassName;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern ushort RegisterClass(ref WNDCLASS lpWndClass);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool UnregisterClass(string lpClassName, IntPtr hInstance);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CreateWindowEx(int dwExStyle, string lpClassName, string lpWindowName, int dwStyle,
            int x, int y, int nWidth, int nHeight, IntPtr hWndParent, IntPtr hMenu, IntPtr hInstance, IntPtr lpParam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr DefWindowProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern bool DestroyWindow(IntPtr hWnd);

        /// <summary>
        /// Under Mono, which has no user32, the window is a NativeWindow.
        /// </summary>
        private sealed class Window : NativeWindow
        {
            private readonly MessageReceiver owner;

            public Window(MessageReceiver owner)
            {
                this.owner = owner;
            }

            protected override void WndProc(ref Message m)
            {
                owner.OnMessage((uint)m.Msg, m.WParam, m.LParam);
                base.WndProc(ref m);
            }
        }

        private readonly string className;
        private readonly IntPtr hInstance;
        // Held so the collector keeps the delegate that Windows calls.
        private readonly WndProcCallback callback;
        private IntPtr hwnd;
        private Window window;

        public MessageReceiver(string className, string windowName)
        {
            this.className = className;
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                // A NativeWindow on .NET takes only a class that already exists, and names its own
                // "WindowsForms10.…", which FindWindow(className) would not find.
                hInstance = Marshal.GetHINSTANCE(typeof(MessageReceiver).Module);
                callback = (hWnd, msg, wParam, lParam) =>
                {
                    OnMessage(msg, wParam, lParam);
                    return DefWindowProc(hWnd, msg, wParam, lParam);
                };
                var wc = new WNDCLASS { lpfnWndProc = callback, hInstance = hInstance, lpszClassName = className };
                RegisterClass(ref wc);
                hwnd = CreateWindowEx(0, className, windowName, 0, 0, 0, 0, 0, IntPtr.Zero, IntPtr.Zero, hInstance, IntPtr.Zero);
            }
            else
            {
                window = new Window(this);
                // Mono's X11 window fails on a null caption.
                window.CreateHandle(new CreateParams { ClassName = className, Caption = windowName ?? "" });
            }
        }

        private void OnMessage(uint msg, IntPtr wParam, IntPtr lParam)
        {
            var handler = WndProc;
            if (handler != null)
            {
                handler(this, new MessageEventArgs(msg, wParam, lParam));
            }
        }

        public void Dispose()
        {
            if (hwnd != IntPtr.Zero)
            {
                DestroyWindow(hwnd);
                UnregisterClass(className, hInstance);
                hwnd = IntPtr.Zero;
            }
            if (window != null)
            {
                try
                {
                    window.DestroyHandle();
                }
                catch (InvalidCastException)
                {
                    // Mono's DestroyWindow takes every window for a control's and fails on a bare
                    // NativeWindow before destroying it; the window is let go and ends with the
                    // process.
                    window.ReleaseHandle();
                }
                window = null;
            }
        }
    }
}
