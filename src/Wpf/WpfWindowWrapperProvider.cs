/*
 * Creates a WpfWindowWrapper for any window and passes along the one IWin32ApiWrapper given at
 * construction, so every wrapper shares it.
 */
using CommonUtils.Win32Api;
using System.Windows;

namespace CommonUtils.Wpf
{
    public class WpfWindowWrapperProvider : IWpfWindowWrapperProvider
    {
        private IWin32ApiWrapper _win32ApiWrapper;

        public WpfWindowWrapperProvider(IWin32ApiWrapper win32ApiWrapper)
        {
            _win32ApiWrapper = win32ApiWrapper;
        }

        public IWpfWindowWrapper GetWpfWindowWrapper(Window window)
        {
            return new WpfWindowWrapper(window, _win32ApiWrapper);
        }
    }
}
