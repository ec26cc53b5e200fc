namespace TorbeNor.Services;

/// <summary>A newer release as the version manifest names it.</summary>
/// <param name="Latest">Its version.</param>
/// <param name="Url">The download page, opened in the browser when the direct download fails.</param>
/// <param name="Notes">Release notes in English, one feature a line.</param>
/// <param name="NotesTh">Release notes in Thai; empty falls back to <paramref name="Notes"/>.</param>
/// <param name="SetupUrl">The installer, always on our own download host.</param>
public sealed record UpdateInfo(Version Latest, string Url, string Notes, string NotesTh, string SetupUrl);

/// <summary>What an update check came to; <see cref="Info"/> only when a newer release is available.</summary>
public sealed record UpdateResult(UpdateOutcome Outcome, UpdateInfo? Info = null);
