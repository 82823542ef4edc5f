/*
 * Converts strings and System.Version to NuGet SemanticVersion. Semantic syntax is tried first,
 * then System.Version syntax. Null or empty input gives null, and any other unparsable string
 * throws.
 */
using NuGet.Versioning;

namespace Briraria.Installer.Common.Helpers
{
	public static class VersionHelper
	{
		public static SemanticVersion ToSemVerNotNull(this string versionString)
		{
			return ToSemVer(versionString)
				?? throw new ArgumentException("Version string is null or empty.");
		}

		public static SemanticVersion? ToSemVer(this string versionString)
		{
			if (string.IsNullOrEmpty(versionString))
			{
				return null;
			}
			if (SemanticVersion.TryParse(versionString, out var semVersion))
			{
				return semVersion;
			}
			if (Version.TryParse(versionString, out var version))
			{
				return ToSemVer(version);
			}
			throw new ArgumentException($"'{versionString}' is not a valid version or semantic version.");
		}

		public static SemanticVersion ToSemVer(this Version ver)
		{
			// A missing build number is -1 and is clamped to 0, so "1.2" becomes 1.2.0, and the
			// revision part is dropped.
			return new SemanticVersion(ver.Major, ver.Minor, Math.Max(ver.Build, 0));
		}
	}
}
