/*
 * Implements IProgress by passing each reported value straight to the supplied callback.
 */
namespace FenlaTra.Core;

public sealed class ForwardProgress<T>(Action<T> report) : IProgress<T>
{
    public void Report(T value) => report(value);
}
