/*
 * Creates the IWpfWindowWrapper for a given WPF Window.
 */
using System.Windows;

namespace CommonUtils.Wpf
{
    public interface IWpfWindowWrapperProvider
    {
        IWpfWindowWrapper GetWpfWindowWrapper(Window window);
    }
}
