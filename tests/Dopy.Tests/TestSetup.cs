using System.Runtime.CompilerServices;
using Dopy.Core.Behavior;
using Dopy.Core.Sprites;

namespace Dopy.Tests;

/// <summary>
/// The sprites root, sprite library and frame caches load lazily for the one UI thread the program
/// has; the tests run pets on several threads at once, so all of it is loaded before any test.
/// </summary>
internal static class TestSetup
{
    [ModuleInitializer]
    internal static void WarmUp()
    {
        foreach (var action in SpriteLibrary.AllActions) SpriteLibrary.HasAction(action);
        BehaviorConfigLoader.Load("cat");
    }
}
