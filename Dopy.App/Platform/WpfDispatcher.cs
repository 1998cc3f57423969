using System.Windows.Threading;
using Dopy.Core.Platform;

namespace Dopy.App.Platform;

/// <summary>IDispatcher over the WPF UI thread's Dispatcher.</summary>
public sealed class WpfDispatcher : IDispatcher
{
    private readonly Dispatcher _dispatcher;

    public WpfDispatcher(Dispatcher dispatcher)
    {
        _dispatcher = dispatcher;
    }

    public void Post(Action action) => _dispatcher.BeginInvoke(action);

    // Dispatcher.Invoke runs inline when already on the UI thread, so it never deadlocks there.
    public void Invoke(Action action) => _dispatcher.Invoke(action);

    public T Invoke<T>(Func<T> func) => _dispatcher.Invoke(func);
}
