using System;

namespace TorbeNor.Services;

/// <summary>
/// A known failure inside the scan pipeline. <c>Key</c> is also the exception message.
/// </summary>
public sealed class ScannerException : Exception
{
    /// <summary>
    /// The key doubles as the message, so logs show the raw key; inner keeps the underlying cause.
    /// </summary>
    public ScannerException(string key, Exception? inner = null) : base(key, inner) { Key = key; }
    public string Key { get; }
}
