using Microsoft.Extensions.Logging;

namespace Briraria.Installer.Common;

public class RetryContext<T>
{
    public RetryContext(T context, int maxAttempts)
        : this(context, maxAttempts, TimeSpan.FromSeconds(3))
    {
    }

    public RetryContext(T context, int maxAttempts, TimeSpan retryDelay)
    {
        this.MaxAttempts = maxAttempts;
        this.RetryDelay = retryDelay;
        this.Context = context;
    }

    public int MaxAttempts { get; }
    public TimeSpan RetryDelay { get; }

    public ILogger? Logger { get; set; }

    public T Context { get; }

    /// <summary>
    ///     Runs an async Action <see cref="action"/> and retries until it returns true or the maximum number of attempts have been used.<br/>
    ///     When <see cref="action"/> returns false or throws an exception, the task is re run until it returns true or has been run <see cref="MaxAttempts"/> times.
    /// </summary>
    /// <param name="action"></param>
    /// <returns><see langword="True"/> when the <see cref="action"/> returned no exception and returned true, <see langword="false"/> otherwise.</returns>
    public async Task<bool> Run(Func<RetryContext<T>, int, Task<bool>> action)
    {
        var remainingAttempts = this.MaxAttempts;
        while (remainingAttempts > 0)
        {
            remainingAttempts--;
            var attemptNo = this.MaxAttempts - remainingAttempts;

            try
            {
                if (await action(this, attemptNo))
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                this.Logger?.LogError(e, "Attempt '{attempt}' failed. Waiting {retryTimeout}sec", attemptNo, this.RetryDelay.TotalSeconds);
                await Task.Delay(this.RetryDelay);
            }
        }

        return false;
    }
}
