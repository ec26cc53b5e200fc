using System.Windows.Input;

namespace TorbeNor.Mvvm;

/// <summary>A command that runs a delegate, always able to run.</summary>
public sealed class RelayCommand(Action<object?> run) : ICommand
{
    /// <summary>Never raised: the command can always run.</summary>
    public event EventHandler? CanExecuteChanged { add { } remove { } }

    public bool CanExecute(object? parameter) => true;

    public void Execute(object? parameter) => run(parameter);
}
