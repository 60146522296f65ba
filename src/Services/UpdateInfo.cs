namespace FerramentaSuporte.Services;

/// <summary>Versão nova oferecida pelo feed: a atual, a nova (normalizada e como o feed escreveu) e o SHA-256 do MSI.</summary>
public sealed record UpdateInfo(Version CurrentVersion, Version NewVersion, string NewVersionRaw, string Sha256);
