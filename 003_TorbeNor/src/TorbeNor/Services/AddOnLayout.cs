using System;
using System.Collections.Generic;
using System.Linq;

namespace TorbeNor.Services
{
  /// <summary>
  /// Where the Office add-in and the Explorer menu entries live in the registry,
  /// shared by the watcher, which writes them, and the configuration, which reads
  /// them back.
  /// </summary>
  public static class AddOnLayout
  {
    /// <summary>The Office add-in's COM identity, so that the writer and the reader cannot disagree.</summary>
    public const string OfficeClsid = "{6E8F4B1A-3C2D-4E5F-9A7B-A1B2C3D4E5F6}";
    public const string OfficeProgId = "torbeNor.OfficeAddin";
    public const string OfficeClass = "TorbeNor.OfficeAddin.Connect";
    public const string OfficeAssembly = "torbeNor.OfficeAddin, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null";
    public const string OfficeRuntime = "v4.0.30319";

    /// <summary>The Office hosts the add-in is registered with.</summary>
    public static readonly string[] OfficeHosts = { "Word", "Excel", "PowerPoint", "Outlook" };

    /// <summary>The document types the menu entries apply to.</summary>
    public static readonly string[] OfficeExtensions =
    {
      ".doc", ".docx", ".docm", ".dot", ".dotx", ".dotm", ".rtf", ".odt", ".fodt",
      ".xls", ".xlsx", ".xlsm", ".xlsb", ".xltx", ".ods", ".fods",
      ".ppt", ".pptx", ".pptm", ".pps", ".ppsx", ".potx", ".odp", ".fodp",
    };
    public static readonly string[] PictureExtensions = { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff" };

    /// <summary>The verb that converts a file to PDF.</summary>
    public const string VerbToPdf = "torbeNor.ToPdf";

    /// <summary>The verb that combines files into one PDF.</summary>
    public const string VerbCombine = "torbeNor.Combine";

    /// <summary>The key an Office host's add-in entry is written under.</summary>
    public static string OfficeAddinKey(string host) => $@"Software\Microsoft\Office\{host}\Addins\torbeNor.OfficeAddin";

    public static string VerbKey(string verb) => $@"Software\Classes\*\shell\{verb}";

    /// <summary>What converting into a PDF applies to: the documents and the pictures.</summary>
    public static IEnumerable<string> ToPdfExtensions => OfficeExtensions.Concat(PictureExtensions);

    /// <summary>What can be combined: PDFs, the documents and the pictures.</summary>
    public static IEnumerable<string> CombineExtensions => (new[] { ".pdf" }).Concat(OfficeExtensions).Concat(PictureExtensions);

    /// <summary>A shell verb's AppliesTo condition over the given extensions.</summary>
    public static string AppliesTo(IEnumerable<string> extensions) => string.Join(" OR ",
      extensions.Select(e => $"System.FileExtension:={e}"));
  }
}
