using System;

namespace AvaDevTools;

/// <summary>
/// An <see cref="IObserver{T}"/> built from a delegate, for the Rx calls where an interface
/// would otherwise need a named class per call site.
/// </summary>
internal sealed class AnonymousObserver<T> : IObserver<T>
{
    private readonly Action<T> _onNext;

    public AnonymousObserver(Action<T> onNext) => _onNext = onNext;

    /// <summary>
    /// Completion and errors are ignored; only OnNext reaches the delegate.
    /// </summary>
    public void OnCompleted() { }
    public void OnError(Exception error) { }
    public void OnNext(T value) => _onNext(value);
}
