namespace SelsaZa.App.Office;

/// <summary>
/// Runs work on a fresh single-threaded-apartment background thread, as automating
/// Microsoft Office through COM requires. Each call gets its own thread; the returned
/// task completes with the work's result or its exception.
/// </summary>
internal static class StaThread
{
    public static Task<T> Run<T>(Func<T> work)
    {
        // Continuations run off this thread, so awaiting code never ends up executing on the STA
        // thread and delaying its exit.
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try { done.SetResult(work()); }
            catch (Exception ex) { done.SetException(ex); }
        })
        { IsBackground = true, Name = "Office COM" };
        // Must be set before Start; after it the apartment state can't be changed.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();

        return done.Task;
    }
}
