/*
 * Runs an action on a background task once right away, then at every local midnight until the
 * returned handle is disposed. Exceptions from the action go to an optional callback, so one
 * failed run does not end the schedule.
 */
namespace Resto.Front.Api.HtmlForge.Utils
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;

    public class DateUtils
    {
        public static IDisposable StartDailyRecurringAction(Action action, Action<Exception> onException = null)
        {
            var cts = new CancellationTokenSource();

            _ = Task.Run(async () =>
            {
                RunActionSafely(action, onException);
                while (!cts.IsCancellationRequested)
                {
                    // Example: at 22:30 local time the next run is midnight, so the delay is 1 h
                    // 30 min.
                    var now = DateTime.Now;
                    var nextRun = now.Date.AddDays(1);
                    var delay = nextRun - now;

                    try
                    {
                        if (delay > TimeSpan.Zero)
                        {
                            // Disposing the handle cancels this wait, which throws
                            // OperationCanceledException and ends the loop. A run already in
                            // progress is not interrupted.
                            await Task.Delay(delay, cts.Token);
                        }

                        RunActionSafely(action, onException);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                }
            });

            // The handle only requests cancellation; it does not wait for the background task to
            // finish.
            return new ActionDisposable(() => cts.Cancel());
        }

        private static void RunActionSafely(Action action, Action<Exception> onException)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                // With no callback the exception is swallowed and the schedule continues.
                onException?.Invoke(e);
            }
        }

        private sealed class ActionDisposable : IDisposable
        {
            private readonly Action _action;

            public ActionDisposable(Action action)
            {
                _action = action;
            }

            public void Dispose()
            {
                _action();
            }
        }
    }
}
