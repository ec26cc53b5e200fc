using System.IO.Pipes;
using System.Text;

namespace TorbeNor.Services;

/// <summary>
/// Explorer's "Combine" starts the program once per selected file, each with <c>--combine file</c>.
/// The first to start collects: it listens on a named pipe while the others hand it their file and
/// end, and takes them all once none has come for a moment. The pipe is this user's alone.
/// </summary>
public static class CombineHandOff
{
    /// <summary>How long the collector waits for a further file before it takes what it has.</summary>
    public static readonly TimeSpan Quiet = TimeSpan.FromMilliseconds(1500);

    /// <summary>The pipe's name, per user (and per session, where the pipe name carries one).</summary>
    public static string PipeName => "torbeNor.Combine." + Environment.UserName;

    /// <summary>Held by the collecting process while it collects.</summary>
    private static string MutexName => "torbeNor.Combine." + Environment.UserName;

    /// <summary>
    /// Hands <paramref name="file"/> to the process collecting, or becomes that process: null when
    /// the file was handed over (this process has nothing more to do), else every file collected,
    /// this one first.
    /// </summary>
    public static List<string>? Collect(string file, TimeSpan? quiet = null)
    {
        file = Path.GetFullPath(file);
        using var collecting = new Mutex(false, MutexName);
        // A collector that ends just as this one hands over leaves the mutex free on the next round.
        for (int round = 0; ; round++)
        {
            bool mine;
            try { mine = collecting.WaitOne(0); }
            catch (AbandonedMutexException) { mine = true; }
            if (mine)
            {
                try { return Gather(file, quiet ?? Quiet); }
                finally { collecting.ReleaseMutex(); }
            }
            if (Hand(file)) return null;
            if (round == 20) return [file];
        }
    }

    /// <summary>Takes the files handed in until none has come for <paramref name="quiet"/>; one pipe instance always listens.</summary>
    private static List<string> Gather(string file, TimeSpan quiet)
    {
        var files = new List<string> { file };
        var server = Listen();
        while (true)
        {
            if (!server.WaitForConnectionAsync().Wait(quiet))
            {
                server.Dispose();
                return files;
            }
            var next = Listen();
            using (server)
            using (var reader = new StreamReader(server, Encoding.UTF8))
                if (reader.ReadLine() is { Length: > 0 } more && !files.Contains(more, StringComparer.OrdinalIgnoreCase)) files.Add(more);
            server = next;
        }
    }

    private static NamedPipeServerStream Listen() =>
        new(PipeName, PipeDirection.In, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);

    /// <summary>Gives the file to the collector; false when none answers in time.</summary>
    private static bool Hand(string file)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out, PipeOptions.CurrentUserOnly);
            client.Connect(500);
            using var writer = new StreamWriter(client, new UTF8Encoding(false));
            writer.WriteLine(file);
            return true;
        }
        catch (Exception e) when (e is TimeoutException or IOException) { return false; }
    }
}
