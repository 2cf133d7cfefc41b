/*
 * Wraps a WPF window to show, hide and close it and to report raw mouse and keyboard input. The
 * native handle is created when the window is assigned, so raw input can be registered against it.
 * The HwndSource that carries the message hook is taken in Show, so RegisterToInputEvents and
 * UnregisterFromInputEvents need Show to have run first; once the window has closed, that source is
 * disposed with its hooks, and unregistering and disposing skip the removal. Once the hook is
 * added, every window message goes to WindowEvent listeners, and raw input messages that read as
 * mouse or keyboard also raise InputEvent with no details attached.
 */
using CommonUtils.Utils;
using CommonUtils.Win32Api;
using CommonUtils.Win32Api.Structs;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace CommonUtils.Wpf
{
    /// <summary>
    /// Carries one window message's handle, id and parameters exactly as the hook received them.
    /// </summary>
    public class WndEventArgs : EventArgs
    {
        public IntPtr Hwnd { get; }

        public int Message { get; }

        public IntPtr WParam { get; }

        public IntPtr LParam { get; }

        public WndEventArgs(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam)
        {
            Hwnd = hwnd;
            Message = msg;
            WParam = wParam;
            LParam = lParam;
        }
    }

    public class WpfWindowWrapper : IWpfWindowWrapper
    {
        private readonly object _disposeLock = new object();

        private bool _disposed;

        private Window _window;

        private HwndSource _hwndSource;

        private IWin32ApiWrapper _win32ApiWrapper;

        private EventHandler<WndEventArgs> _windowEventHandler;

        private EventHandler<EventArgs> _inputEventHandler;

        public event EventHandler<WndEventArgs> WindowEvent
        {
            add
            {
                _windowEventHandler += value;
            }

            remove
            {
                _windowEventHandler -= value;
            }
        }

        public event EventHandler<EventArgs> InputEvent
        {
            add
            {
                _inputEventHandler += value;
            }

            remove
            {
                _inputEventHandler -= value;
            }
        }

        public virtual Window Window
        {
            get
            {
                return _window;
            }

            // EnsureHandle creates the native window if it does not exist yet, so WindowHandle is
            // valid before the window is first shown.
            set
            {
                _window = value;
                WindowHandle = new WindowInteropHelper(_window).EnsureHandle();
            }
        }


        public IntPtr WindowHandle { get; private set; }



        public WpfWindowWrapper(Window window, IWin32ApiWrapper win32ApiWrapper)
        {
            _win32ApiWrapper = win32ApiWrapper;
            Window = window;
            WindowHandle = new WindowInteropHelper(Window).EnsureHandle();
        }



        public virtual void Show(bool wait = false)
        {
            // Both register and unregister use the hook source taken here, while the window is
            // open: ShowDialog returns only when the window closes.
            _hwndSource = (HwndSource)PresentationSource.FromVisual(_window);

            if (wait)
            {
                Window?.ShowDialog();
            }
            else
            {
                Window?.Show();
            }
        }


        public virtual void Hide()
        {
            Window?.Hide();
        }


        public virtual void Close()
        {
            Window?.Close();
        }


        /// <summary>
        /// Registers the mouse and keyboard for this window with InputSink, which delivers their
        /// raw input even when the window is not in the foreground, then hooks WndProc to receive
        /// it.
        /// </summary>
        public virtual void RegisterToInputEvents()
        {
            var rawInputDevices = new List<RawInputDevice>();

            var rawInputMouse = new RawInputDevice
            {
                UsagePage = HIDUsagePage.Generic,
                Usage = HIDUsage.Mouse,
                Flags = RawInputDeviceFlags.InputSink,
                WindowHandle = WindowHandle
            };

            var rawInputKeyboard = new RawInputDevice
            {
                UsagePage = HIDUsagePage.Generic,
                Usage = HIDUsage.Keyboard,
                Flags = RawInputDeviceFlags.InputSink,
                WindowHandle = WindowHandle
            };

            rawInputDevices.Add(rawInputMouse);
            rawInputDevices.Add(rawInputKeyboard);

            _win32ApiWrapper.RegisterRawInputDevices(rawInputDevices.ToArray(), rawInputDevices.Count);
            _hwndSource.AddHook(WndProc);
        }


        /// <summary>
        /// Unhooks WndProc first so no further messages are handled here, then sends a Remove
        /// registration for the mouse and keyboard devices.
        /// </summary>
        public virtual void UnregisterFromInputEvents()
        {
            var rawInputDevices = new List<RawInputDevice>();

            var rawInputMouse = new RawInputDevice
            {
                UsagePage = HIDUsagePage.Generic,
                Usage = HIDUsage.Mouse,
                Flags = RawInputDeviceFlags.Remove,
                WindowHandle = WindowHandle
            };

            var rawInputKeyboard = new RawInputDevice
            {
                UsagePage = HIDUsagePage.Generic,
                Usage = HIDUsage.Keyboard,
                Flags = RawInputDeviceFlags.Remove,
                WindowHandle = WindowHandle
            };

            rawInputDevices.Add(rawInputMouse);
            rawInputDevices.Add(rawInputKeyboard);

            if (!_hwndSource.IsDisposed) _hwndSource.RemoveHook(WndProc);
            _win32ApiWrapper.RegisterRawInputDevices(rawInputDevices.ToArray(), rawInputDevices.Count);
        }


        public void Dispose()
        {
            DisposableUtils.DisposeSafe(ref _disposed, _disposeLock, OnDisposing);
        }


        protected virtual void OnDisposing()
        {
            if (_hwndSource?.IsDisposed == false) _hwndSource.RemoveHook(WndProc);
            Close();
            _window = null;
            WindowHandle = IntPtr.Zero;
        }


        /// <summary>
        /// Sees every message the window receives once the hook is added. It always returns zero
        /// without setting handled, so WPF's own processing continues.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            _windowEventHandler?.Invoke(this, new WndEventArgs(hwnd, msg, wParam, lParam));

            if (msg == (int)RawInputMessage.Input)
            {
                var rawInput = new RAWINPUT();
                var rawInputSize = Marshal.SizeOf(typeof(RAWINPUT));

                var headerSize = Marshal.SizeOf(typeof(RAWINPUTHEADER));

                // The structure size is passed by reference along with the header size, and -1 is
                // the Win32 failure result, in which case nothing is raised.
                if (_win32ApiWrapper.GetRawInputData(lParam, RawInputCommand.Input, out rawInput, ref rawInputSize, headerSize) != -1)
                {
                    // Mouse and keyboard raise the same event with empty arguments, so listeners
                    // learn only that input happened; other device types are ignored.
                    if (rawInput.Header.dwType == (uint)RawInputType.Mouse)
                    {
                        _inputEventHandler?.Invoke(this, new EventArgs());
                    }
                    else if (rawInput.Header.dwType == (uint)RawInputType.Keyboard)
                    {
                        _inputEventHandler?.Invoke(this, new EventArgs());
                    }
                }
            }

            return IntPtr.Zero;
        }
    }
}
