using System;
using System.Threading;
using System.Threading.Tasks;

namespace PhotoSizer.Ui
{
    // Runs a body on its own background STA thread and completes a task with its result,
    // cancellation or exception.
    public static class Work
    {
        /// <summary>
        /// An OperationCanceledException cancels the task, and any other exception faults it. The
        /// exception never escapes the thread.
        /// </summary>
        public static Task<T> Run<T>(Func<T> body)
        {
            var tcs = new TaskCompletionSource<T>();
            var th = new Thread(() =>
            {
                try { tcs.SetResult(body()); }
                catch (OperationCanceledException) { tcs.SetCanceled(); }
                catch (Exception e) { tcs.SetException(e); }
            })
            { IsBackground = true, Name = "photosizer-work" };
            // The apartment must be set before Start. IsBackground lets the process exit without
            // waiting for body.
            th.SetApartmentState(ApartmentState.STA);
            th.Start();
            return tcs.Task;
        }
    }
}
