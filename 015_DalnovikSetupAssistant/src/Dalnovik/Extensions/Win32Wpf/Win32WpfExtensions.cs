/*
 * Lets Windows Forms dialogs be parented to a WPF window. GetIWin32Window finds the HwndSource
 * that hosts the visual and wraps its native window handle in a small private IWin32Window
 * adapter.
 */
using System;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Windows.Media;
using IWin32Window = System.Windows.Forms.IWin32Window;

namespace Dalnovik.Extensions.Win32Wpf
{
    public static class Win32WpfExtensions
    {
        public static IWin32Window GetIWin32Window(this Visual visual)
        {
            var source = PresentationSource.FromVisual(visual) as HwndSource;
            IWin32Window win = new OldWindow(source.Handle);
            return win;
        }

        private sealed class OldWindow : IWin32Window
        {
            private readonly IntPtr _handle;

            public OldWindow(IntPtr handle)
            {
                _handle = handle;
            }

            /// <summary>
            /// The interface is implemented explicitly, so the handle can be read only through an
            /// IWin32Window reference.
            /// </summary>
            IntPtr IWin32Window.Handle
            {
                get { return _handle; }
            }
        }

    }
}
