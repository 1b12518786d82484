using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Lantavex.Base
{
    /// <summary>View-model base: raises PropertyChanged for the properties it sets.</summary>
    public abstract class VMBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        protected void RaisePropertyChanged(string propertyName) => OnPropertyChanged(propertyName);

        /// <summary>Sets the field and raises PropertyChanged; returns false when the value is the same.</summary>
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}

namespace Lantavex.Base.Annotations
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class NotifyPropertyChangedInvocatorAttribute : Attribute
    {
    }
}
