namespace TorbeNor.Services;

/// <summary>What the program was started to do, from its command line.</summary>
public enum StartAction
{
    /// <summary>No argument: the start screen.</summary>
    None,
    /// <summary>Files to open: PDFs as they are, Office files and pictures made into PDF (Explorer's "To PDF").</summary>
    Open,
    /// <summary><c>--combine file</c>: one of the files Explorer's "Combine" was used on, to join into one document.</summary>
    Combine,
    /// <summary><c>--print-job folder</c>: the print watcher's session folder of a printed job.</summary>
    PrintJob,
    /// <summary><c>--office-options host</c>: the Office add-in's PDF options dialog.</summary>
    OfficeOptions,
    /// <summary><c>--office-mail job.json</c>: emails the Office add-in saved, to make into PDF.</summary>
    OfficeMail,
}

/// <summary>
/// The command line the other parts start <c>torbeNor.exe</c> with, read into what to do: the
/// files or folder it names and, for the options dialog, the Office program asking.
/// </summary>
public sealed record StartCommand(StartAction Action, IReadOnlyList<string> Files, OfficeHost Host = OfficeHost.Word)
{
    /// <summary>
    /// The action of the arguments: an option that needs a value and has none, or an unknown
    /// option, leaves what the other arguments say; the host is read without regard to case.
    /// </summary>
    public static StartCommand Parse(IReadOnlyList<string> args)
    {
        var files = new List<string>();
        for (int i = 0; i < args.Count; i++)
        {
            string arg = args[i];
            bool hasValue = i + 1 < args.Count && args[i + 1].Length > 0;
            switch (arg.ToLowerInvariant())
            {
                case "--combine" when hasValue:
                    return new StartCommand(StartAction.Combine, [args[i + 1]]);
                case "--print-job" when hasValue:
                    return new StartCommand(StartAction.PrintJob, [args[i + 1]]);
                case "--office-mail" when hasValue:
                    return new StartCommand(StartAction.OfficeMail, [args[i + 1]]);
                case "--office-options":
                    var host = hasValue && Enum.TryParse<OfficeHost>(args[i + 1], true, out var h) && Enum.IsDefined(h) ? h : OfficeHost.Word;
                    return new StartCommand(StartAction.OfficeOptions, [], host);
                default:
                    if (!arg.StartsWith("--", StringComparison.Ordinal) && arg.Trim().Length > 0) files.Add(arg);
                    break;
            }
        }
        return new StartCommand(files.Count > 0 ? StartAction.Open : StartAction.None, files);
    }
}
