namespace TorbeNor.Services;

/// <summary>
/// Work for a thread of its own in a single-threaded apartment: WPF's drawing into bitmaps (which
/// writing a text box's picture into a PDF may need) refuses the pool's threads, and WIA's automation
/// objects want one. Apartments are Windows' alone; elsewhere the thread is a plain one.
/// </summary>
internal static class StaThread
{
    /// <summary>Runs <paramref name="work"/> on a new background STA thread; its exception reaches the awaiting caller.</summary>
    public static Task<T> Run<T>(Func<T> work)
    {
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try { done.SetResult(work()); }
            catch (Exception e) { done.SetException(e); }
        }) { IsBackground = true };
        if (OperatingSystem.IsWindows()) thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return done.Task;
    }
}
