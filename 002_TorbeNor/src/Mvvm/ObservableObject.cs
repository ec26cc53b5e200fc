using System.Runtime.CompilerServices;

namespace TorbeNor.Mvvm;

/// <summary>
/// Base for view-models: change-notifying properties with no dependency, so the
/// view-models stay testable as plain classes.
/// </summary>
public abstract class ObservableObject : System.ComponentModel.INotifyPropertyChanged
{
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Equal values raise no event, so bindings do not refresh for nothing and the caller
        // learns nothing changed.
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }

    protected void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
}
