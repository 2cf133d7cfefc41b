/*
 * Serves as the base for the observable collections. It raises PropertyChanged by name, re-raises
 * property changes from contained items, and gives subclasses a disposal hook.
 */
using CommonUtils.Utils;
using System;
using System.ComponentModel;

namespace CommonUtils.Wpf
{
    public abstract class PropogatedPropertyBase : INotifyPropertyChanged, IDisposable
    {
        private readonly object _disposeLock = new object();

        private bool _disposed;

        public virtual event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Passes the disposed flag and lock to DisposableUtils.DisposeSafe; subclasses put their
        /// cleanup in OnDisposing.
        /// </summary>
        public void Dispose()
        {
            DisposableUtils.DisposeSafe(ref _disposed, _disposeLock, OnDisposing);
        }

        protected PropogatedPropertyBase()
        {

        }

        protected virtual void OnDisposing()
        {

        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Prefixes the item's runtime type name. For example, a Name change on an item of class
        /// Row is raised as "Row.Name", and which Row changed is not identified.
        /// </summary>
        protected virtual void OnPropogatedPropertyChangedEvent(object sender, PropertyChangedEventArgs e)
        {
            var propertyName = sender.GetType().Name + "." + e.PropertyName;
            OnPropertyChanged(propertyName);
        }
    }
}
