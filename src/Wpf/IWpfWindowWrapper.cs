/*
 * Wraps a WPF Window with its handle, showing, hiding and closing, raw input registration, and
 * events for window messages and input.
 */
using System;
using System.Windows;

namespace CommonUtils.Wpf
{
    public interface IWpfWindowWrapper : IDisposable
    {
        event EventHandler<WndEventArgs> WindowEvent;

        event EventHandler<EventArgs> InputEvent;

        Window Window { get; set; }

        IntPtr WindowHandle { get; }

        void Show(bool wait = false);

        void Hide();

        void Close();

        void RegisterToInputEvents();

        void UnregisterFromInputEvents();
    }
}
