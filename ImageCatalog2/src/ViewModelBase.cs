/*
 * Base for the view models: raises PropertyChanged on the synchronization context captured at
 * construction, so a view model built on the UI thread notifies bindings there even when a worker
 * thread sets a property.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;

namespace ImageCatalog_2
{
    // Classe base per i ViewModel che implementa INotifyPropertyChanged
    public class ViewModelBase : INotifyPropertyChanged
    {
        private readonly SynchronizationContext? _synchronizationContext;

        protected ViewModelBase()
        {
            _synchronizationContext = SynchronizationContext.Current;
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            if (PropertyChanged is null) return;

            // Send marshals synchronously, so the setter's thread waits until the handlers finish.
            // With no captured context, or when already on it, the event fires directly.
            if (_synchronizationContext is not null && !ReferenceEquals(SynchronizationContext.Current, _synchronizationContext))
            {
                _synchronizationContext.Send(_ => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName)), null);
                return;
            }

            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
