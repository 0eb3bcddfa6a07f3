/*
 * ICommand around an async delegate; without a predicate it is always executable. Execute is async
 * void, so the caller does not wait and exceptions reach the dispatcher's handler.
 * CanExecuteChanged is routed through CommandManager, so RaiseCanExecuteChanged makes WPF requery
 * every command.
 */
using System;
using System.Windows.Input;

namespace QualityDownloader.Utils
{
    public class RelayCommand : ICommand
    {
        private readonly Func<object?, bool>? _can;
        private readonly Func<object?, Task> _exec;

        public RelayCommand(Func<object?, Task> exec, Func<object?, bool>? can = null)
        {
            _exec = exec ?? throw new ArgumentNullException(nameof(exec));
            _can = can;
        }

        public bool CanExecute(object? parameter) => _can?.Invoke(parameter) ?? true;
        public async void Execute(object? parameter) => await _exec(parameter);

        public event EventHandler? CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public void RaiseCanExecuteChanged() => CommandManager.InvalidateRequerySuggested();
    }
}
