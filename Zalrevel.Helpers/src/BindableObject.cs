using System.Collections.Concurrent;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Zalrevel.Helpers.Logging;

namespace Zalrevel.Helpers
{
    /// <summary>
    /// Property values are kept by the name of the property that reads or writes them.
    /// </summary>
    public abstract class BindableObject : INotifyPropertyChanged, ILoggableObject
    {
        private readonly ConcurrentDictionary<string, object> _values = new ConcurrentDictionary<string, object>();

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Returns defaultValue until the property is first set.
        /// </summary>
        protected T GetValue<T>(T defaultValue = default, [CallerMemberName] string propertyName = null)
            => _values.TryGetValue(propertyName, out var value) ? (T)value : defaultValue;

        /// <summary>
        /// Stores the value and raises PropertyChanged, unless it equals the stored one; returns whether
        /// it changed. The first set always counts as a change.
        /// </summary>
        protected bool SetValue<T>(T value, [CallerMemberName] string propertyName = null)
        {
            if (_values.TryGetValue(propertyName, out var oldValue) && Equals(oldValue, value)) return false;
            _values[propertyName] = value;
            RaisePropertyChanged(propertyName);
            return true;
        }

        protected void RaisePropertyChanged([CallerMemberName] string propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        /// <summary>
        /// Completes when the public property reads value; throws a TimeoutException after timeout
        /// ms (-1 waits forever).
        /// </summary>
        protected async Task WaitForPropertyToBeOfValue<T>(string propertyName, T value, int timeout = -1, string category = null)
        {
            var tcs = new TaskCompletionSource();
            var property = GetType().GetProperty(propertyName);
            void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
            {
                if (e.PropertyName == propertyName && Equals(property.GetValue(this), value)) tcs.TrySetCompleted();
            }

            PropertyChanged += OnPropertyChanged;
            try
            {
                if (Equals(property.GetValue(this), value)) return;
                this.Trace($"Waiting for {propertyName} to be {value}, timeout = {timeout}", category);
                await tcs.Task.WithTimeoutInMs(timeout);
            }
            finally
            {
                PropertyChanged -= OnPropertyChanged;
            }
        }
    }
}
