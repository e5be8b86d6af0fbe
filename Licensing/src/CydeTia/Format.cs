namespace CydeTia
{
	/// <summary>
	/// File formats used by the licensing code.
	/// </summary>
	internal static class Format
	{
		internal static class FileExtensions
		{
			// The licence file extension, with its dot.
			public const string LicenseFormat = ".lic";
		}
	}
}
