/*
 * Puts a time limit on an operation by racing it against a delay. If the delay finishes first, a
 * TimeoutException is thrown. Otherwise the delay is cancelled and the operation's result or
 * exception is passed on.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

// Voorkomt dat een WebView2-aanroep zonder resultaat blijft hangen.
public static class StartupPhase
{
    public static async Task<T> Await<T>(Task<T> operation, int milliseconds)
    {
        using (var cancellation = new CancellationTokenSource())
        {
            var done = await Task.WhenAny(operation, Task.Delay(milliseconds, cancellation.Token)).ConfigureAwait(false);
            // Only the wait ends here, and the operation itself keeps running.
            if (done != operation) throw new TimeoutException("Browserinitialisatie duurt te lang.");
            cancellation.Cancel();
            // The operation has already finished, so this await returns at once or rethrows its
            // exception.
            return await operation.ConfigureAwait(false);
        }
    }

    public static async Task Await(Task operation, int milliseconds)
    {
        using (var cancellation = new CancellationTokenSource())
        {
            var done = await Task.WhenAny(operation, Task.Delay(milliseconds, cancellation.Token)).ConfigureAwait(false);
            if (done != operation) throw new TimeoutException("Browserinitialisatie duurt te lang.");
            cancellation.Cancel();
            await operation.ConfigureAwait(false);
        }
    }
}
