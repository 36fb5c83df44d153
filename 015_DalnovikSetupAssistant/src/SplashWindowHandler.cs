/*
 * DoEvents lets queued dispatcher work run on the calling thread by pushing a nested frame that a
 * Background-priority callback ends. SplashWindowHandler keeps one static splash window that the
 * caller assigns, shows and closes.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace Dalnovik.SetupAssistant
{
    public static class DispatcherHelper
    {
        public static void DoEvents()
        {
            DispatcherFrame frame = new DispatcherFrame();
            // Background ranks below input and rendering, so those queued items run before
            // ExitFrames ends the frame.
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new DispatcherOperationCallback(ExitFrames), frame);
            try
            {
                // PushFrame throws InvalidOperationException when dispatcher processing is
                // disabled or shut down; in that case DoEvents simply returns.
                Dispatcher.PushFrame(frame);
            }
            catch (InvalidOperationException)
            {

            }
        }

        private static object ExitFrames(object frame)
        {
            ((DispatcherFrame)frame).Continue = false;

            return null;
        }
    }

    public static class SplashWindowHandler
    {
        private static Window _splashWindow;

        public static Window SplashWindow
        {
            get { return _splashWindow; }
            set { _splashWindow = value; }
        }

        public static void Show()
        {
            if (_splashWindow != null)
            {
                _splashWindow.Show();
            }
        }

        public static void Close()
        {
            if (_splashWindow != null)
            {
                _splashWindow.Close();

                if (_splashWindow is IDisposable)
                {
                    (_splashWindow as IDisposable).Dispose();
                }
            }
        }
    }
}
