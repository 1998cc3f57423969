/*
 * Contract for running actions through a dispatcher, with or without a result.
 */
using System;

namespace Dopy.Core.Platform;

public interface IDispatcher
{
    void Post(Action action);
    void Invoke(Action action);
    T Invoke<T>(Func<T> func);
}
