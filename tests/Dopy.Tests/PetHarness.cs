using Dopy.Core;
using Dopy.Core.Platform;
using Xunit;

namespace Dopy.Tests;

/// <summary>
/// A controller built as App builds it (profile "cat" + DefaultActions), living on the core's own
/// MainLoop so that every call and every timed continuation runs on one thread.
/// </summary>
public sealed class PetHarness : IDisposable
{
    public MainLoop Loop { get; } = new("test-loop");
    public NullInputActivity Input { get; } = new();
    public NullKeepAwake KeepAwake { get; } = new();
    public PetController Pet { get; }

    public PetHarness()
    {
        Loop.Start();
        Pet = Loop.Invoke(() =>
        {
            var c = new PetController("cat", Input, KeepAwake);
            DefaultActions.Register(c);
            return c;
        });
    }

    public T Get<T>(Func<PetController, T> f) => Loop.Invoke(() => f(Pet));
    public void Do(Action<PetController> a) => Loop.Invoke(() => a(Pet));
    public void Trigger(string id) => Assert.True(Get(c => c.Actions.Trigger(id)), "unknown action " + id);

    public void WaitUntil(Func<PetController, bool> cond, string what, double timeoutSec = 6)
    {
        var end = DateTime.UtcNow.AddSeconds(timeoutSec);
        while (!Get(cond))
        {
            if (DateTime.UtcNow > end) Assert.Fail("timed out waiting for " + what);
            Thread.Sleep(20);
        }
    }

    public void Dispose() => Loop.Stop();
}
