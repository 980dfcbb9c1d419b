/*
 * Immutable records describing a build and a launcher release: files with size, SHA-256 and
 * download URL, the Java command line to start, an optional preparation step, and a payload paired
 * with its signature.
 */
namespace DalneTec.Shared;

public sealed record ManagedFile(
    string Path,
    long Size,
    string Sha256,
    string Url,
    bool Derived = false);

public sealed record ClientPreparation(
    string Kind,
    string InstallerPath);

public sealed record JavaLaunch(
    string JavaPath,
    int JavaMajor,
    string MainClass,
    string[] ClassPath,
    string[] JvmArguments,
    string[] GameArguments);

public sealed record BuildManifest(
    string Project,
    string Version,
    long Sequence,
    DateTimeOffset ExpiresAt,
    string MinecraftVersion,
    string Loader,
    string[] ControlledDirectories,
    ManagedFile[] Files,
    JavaLaunch Launch,
    ClientPreparation? Preparation = null);

/// <summary>
/// Holds a payload string beside its signature; the record itself performs no verification.
/// </summary>
public sealed record SignedEnvelope(string Payload, string Signature);

public sealed record LauncherRelease(
    string Version,
    long Sequence,
    DateTimeOffset ExpiresAt,
    ManagedFile[] Files,
    string Executable);
