using System;
using System.Reactive.Disposables;
using System.Threading;
using System.Threading.Tasks;

namespace Resto.Front.Api.HtmlForge.Utils
{
    public class DateUtils
    {
        public static IDisposable StartDailyRecurringAction(Action action, Action<Exception> onException = null)
        {
            var cts = new CancellationTokenSource();
            
            Task.Run(async () =>
            {
                RunActionSafely(action, onException); // run now

                while (!cts.IsCancellationRequested)
                {
                    var now = DateTime.Now;
                    var nextRun = now.Date.AddDays(1);
                    var delay = nextRun - now;
                    try
                    {
                        if (delay > TimeSpan.Zero)
                            await Task.Delay(delay, cts.Token);
                        RunActionSafely(action, onException);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                }
            });

            return Disposable.Create(() => cts.Cancel());
        }
        private static void RunActionSafely(Action action, Action<Exception> onException)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                onException?.Invoke(e);
            }
        }
    }
}
