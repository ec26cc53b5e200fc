// Stands in for the Office program itself: it does Office's part and no more. It creates the
// add-in's class as registered (TorbeNor.OfficeAddin.Connect in torbeNor.OfficeAddin), calls
// OnConnection with the application named on the command line, asks GetCustomUI for the ribbon,
// calls its onLoad, draws it by calling each control's getLabel, getPressed and getVisible by
// name, then plays one click (the control's onAction) and prints what came back.
using System;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using TorbeNor.OfficeAddin;

namespace Office;

internal static class Program
{
    private const string Usage = """
        Office.exe Word|Excel|PowerPoint <file> [action]
        Office.exe Outlook <mail>... [action]
        action: create | createopen | scope <id> | toggle <id> on|off | options | openapp
        """;

    private static readonly string[] Actions = { "create", "createopen", "scope", "toggle", "options", "openapp" };

    private static int Main(string[] args)
    {
        int action = Array.FindIndex(args, a => Actions.Contains(a));
        var files = args.Skip(1).Take((action < 0 ? args.Length : action) - 1).ToList();
        object app;
        string ribbonId;
        object? context = null;
        switch (args.FirstOrDefault()?.ToLowerInvariant())
        {
            case "word": app = new WordApplication(files.FirstOrDefault()); ribbonId = "Microsoft.Word.Document"; break;
            case "excel": app = new ExcelApplication(files.FirstOrDefault()); ribbonId = "Microsoft.Excel.Workbook"; break;
            case "powerpoint": app = new PowerPointApplication(files.FirstOrDefault()); ribbonId = "Microsoft.PowerPoint.Presentation"; break;
            case "outlook":
                // One mail is opened in its own window; several are a selection in the main window.
                var mails = files.Select(f => new MailItem(f)).ToList();
                var outlook = new OutlookApplication(mails);
                app = outlook;
                (ribbonId, context) = mails.Count == 1
                    ? ("Microsoft.Outlook.Mail.Read", new Inspector(mails[0]))
                    : ("Microsoft.Outlook.Explorer", (object)outlook.ActiveExplorer());
                break;
            default:
                Console.Error.WriteLine(Usage);
                return 2;
        }

        // An exception crossing from the add-in is reported, as Office reports an add-in error.
        try
        {
            object addIn = Activator.CreateInstance(Type.GetType("TorbeNor.OfficeAddin.Connect, torbeNor.OfficeAddin", true)!)!;
            Array custom = Array.Empty<object>();
            ((IDTExtensibility2)addIn).OnConnection(app, 1, addIn, ref custom); // ext_cm_Startup
            var ui = XDocument.Parse(((IRibbonExtensibility)addIn).GetCustomUI(ribbonId));
            Console.WriteLine($"{app.GetType().GetProperty("Name")!.GetValue(app)}: ribbon {ribbonId}");
            Callback(addIn, ui.Root!, "onLoad", new RibbonUI());
            var controls = ui.Descendants().Where(e => e.Attribute("id") != null).ToList();
            foreach (var element in controls.Where(e => e.Attribute("getLabel") != null)) Draw(addIn, element, context);

            if (action >= 0)
            {
                string verb = args[action];
                string id = verb switch
                {
                    "create" => "btnCreate",
                    "createopen" => "btnCreateOpen",
                    "options" => "btnOptions",
                    "openapp" => "btnOpenApp",
                    _ => args.ElementAtOrDefault(action + 1) ?? "",
                };
                var clicked = controls.FirstOrDefault(e => (string)e.Attribute("id")! == id && e.Attribute("onAction") != null);
                if (clicked is null)
                {
                    Console.Error.WriteLine($"No control {id} with an action in this ribbon.\n{Usage}");
                    return 2;
                }
                var control = new RibbonControl(clicked, context);
                Console.WriteLine($"click {id}: {clicked.Attribute("onAction")!.Value}");
                if (verb != "toggle") Callback(addIn, clicked, "onAction", control);
                else
                {
                    Callback(addIn, clicked, "onAction", control, args.ElementAtOrDefault(action + 2) == "on");
                    Draw(addIn, clicked, context);
                }
            }

            ((IDTExtensibility2)addIn).OnBeginShutdown(ref custom);
            ((IDTExtensibility2)addIn).OnDisconnection(0, ref custom); // ext_dm_HostShutdown
            return 0;
        }
        catch (Exception error)
        {
            Console.Error.WriteLine("The add-in failed: " + (error is TargetInvocationException { InnerException: { } inner } ? inner : error));
            return 1;
        }
    }

    /// <summary>One line a control: its id, label, check state and whether it is hidden.</summary>
    private static void Draw(object addIn, XElement element, object? context)
    {
        var control = new RibbonControl(element, context);
        string line = $"{control.Id} \"{Callback(addIn, element, "getLabel", control)}\"";
        if (element.Attribute("getPressed") != null) line += (bool)Callback(addIn, element, "getPressed", control)! ? " [x]" : " [ ]";
        if (element.Attribute("getVisible") != null && !(bool)Callback(addIn, element, "getVisible", control)!) line += " hidden";
        Console.WriteLine(line);
    }

    /// <summary>Office calls a callback by the name the ribbon XML gives it, through IDispatch.</summary>
    private static object? Callback(object addIn, XElement element, string attribute, params object[] args) =>
        element.Attribute(attribute) is { } name
            ? addIn.GetType().InvokeMember(name.Value, BindingFlags.InvokeMethod, null, addIn, args)
            : null;

    private sealed class RibbonControl : IRibbonControl
    {
        private readonly object? _context;

        public RibbonControl(XElement element, object? context)
        {
            Id = (string)element.Attribute("id")!;
            Tag = (string?)element.Attribute("tag") ?? "";
            _context = context;
        }

        public string Id { get; }

        public object Context => _context!;

        public string Tag { get; }
    }

    private sealed class RibbonUI : IRibbonUI
    {
        public void Invalidate() => Console.WriteLine("ribbon invalidated");

        public void InvalidateControl(string controlId) => Console.WriteLine("ribbon invalidated: " + controlId);
    }
}
