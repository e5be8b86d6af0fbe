using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Licensing.Tests
{
	// Runs QueryLicense.exe as a user does, in a folder that holds an upper-case root folder ROOT.
	public class QueryLicenseTests : IDisposable
	{
		const string guid = "0123456789abcdef0123456789abcdef";
		readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

		public QueryLicenseTests()
		{
			Directory.CreateDirectory(Path.Combine(folder, "ROOT"));
		}

		public void Dispose()
		{
			Directory.Delete(folder, true);
		}

		// The exit code as the shell sees it on Linux: the program's return value mod 256
		int Run(string arguments, out string output)
		{
			ProcessStartInfo info = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "QueryLicense.exe"), arguments);
			info.UseShellExecute = false;
			info.RedirectStandardOutput = true;
			info.WorkingDirectory = folder;
			using (Process process = Process.Start(info))
			{
				output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				return process.ExitCode;
			}
		}

		void AddLicenseFile(string subfolder, string name)
		{
			Directory.CreateDirectory(Path.Combine(folder, "ROOT", subfolder));
			File.WriteAllText(Path.Combine(folder, "ROOT", subfolder, name), "");
		}

		[Fact]
		public void ArgumentErrors()
		{
			string output;

			Assert.Equal(0, Run("", out output));
			Assert.Contains("The calling sequence should be: QueryLicense Guid Version Root_Folder -or-", output);

			Assert.Equal(-1002 & 0xFF, Run(guid, out output));
			Assert.Contains("You asked for GUID : 01234567-89ab-cdef-0123-456789abcdef", output);
			Assert.Contains("No Version number provided", output);

			Assert.Equal(-1003 & 0xFF, Run(guid + " 1.0 MISSING", out output));
			Assert.Contains("The path you entered 'MISSING' does not exist.", output);
		}

		[Fact]
		public void RootWithoutLicenseFiles()
		{
			string output;
			AddLicenseFile("A", "license.txt");
			Assert.Equal(-1001 & 0xFF, Run(guid + " 1.0 ROOT", out output));
			Assert.Contains("There were no license files found in 'ROOT'.", output);
		}

		[Fact]
		public void GuidWithLicenseFilesInTwoFoldersIsNotLicensed()
		{
			string output;
			AddLicenseFile("A", "first.LIC");
			AddLicenseFile("A", "second.LIC");
			AddLicenseFile("B", "third.LIC");
			Assert.Equal(-1000 & 0xFF, Run(guid + " 1.0 ROOT", out output));
			Assert.Contains("Your starting path is ROOT", output);
			Assert.Contains("Is NOT Licensed...", output);
		}

		[Fact]
		public void QuotedFeatureIsNotLicensed()
		{
			string output;
			AddLicenseFile("A", "feature.LIC");
			Assert.Equal(-1000 & 0xFF, Run("\"My Feature\" v5 ROOT", out output));
			Assert.Contains("You asked for Feature : My Feature", output);
			Assert.Contains("You asked for Version : V5", output);
			Assert.Contains("Is NOT Licensed...", output);
		}
	}
}
