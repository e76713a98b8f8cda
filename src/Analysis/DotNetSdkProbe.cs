namespace RoslynAstCli.Analysis;

/// <summary>
/// Parsed representation of an installed .NET SDK directory.
/// </summary>
public sealed record InstalledSdk(
	string RawVersion,
	int Major,
	int Minor,
	int Patch,
	string PreRelease,
	string Path)
{
	/// <summary>
	/// Empty and null both count as a stable release, so only a non-empty tag such as "preview.1"
	/// makes the SDK prerelease. The tag is kept apart from the numeric triple, so two SDKs with
	/// equal Major, Minor and Patch differ only here.
	/// </summary>
	public bool IsPreRelease => !string.IsNullOrEmpty(PreRelease);

	/// <summary>
	/// `patch / 100 * 100` — the "feature band" the SDK ships in. SDK
	/// `10.0.107` belongs to band 100 (it's a 10.0.1xx release).
	/// </summary>
	public int FeatureBand => (Patch / 100) * 100;

	/// <summary>
	/// Numeric triple alone, without any prerelease suffix.
	/// </summary>
	public (int Major, int Minor, int Patch) Numeric => (Major, Minor, Patch);
}

/// <summary>
/// Parsed `global.json` declaration of the SDK pin. Mirrors the schema
/// documented at https://learn.microsoft.com/en-us/dotnet/core/tools/global-json.
/// </summary>
public sealed record GlobalJsonSdkRequirement(
	string RequestedRawVersion,
	int Major,
	int Minor,
	int Patch,
	RollForwardPolicy RollForward,
	string GlobalJsonPath);

/// <summary>
/// Outcome of resolving which SDK applies: the chosen SDK's path and version,
/// and the <c>global.json</c> that declared the pin, if any.
/// </summary>
public sealed record SdkResolution(
	string? SdkPath,
	string? SdkVersion,
	string? GlobalJsonPath);
