using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Xml.Linq;
using Xunit;

namespace Licensing.Tests
{
	// LicensingUtility in a temporary folder. Licence files are empty.
	public class LicensingUtilityTests : IDisposable
	{
		readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		readonly string licenses;
		readonly LicensingUtility utility = new LicensingUtility();

		public LicensingUtilityTests()
		{
			licenses = Path.Combine(folder, "licenses");
			Directory.CreateDirectory(licenses);
		}

		public void Dispose()
		{
			Directory.Delete(folder, true);
		}

		string NewFile(string name)
		{
			string path = Path.Combine(folder, name);
			File.WriteAllText(path, "");
			return path;
		}

		void AddLmreread()
		{
			File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "lmreread.exe"), Path.Combine(licenses, "lmreread.exe"));
		}

		// What the utility and the lmreread it starts write to the console during the call
		static string ConsoleOutput(Action call)
		{
			TextWriter console = Console.Out;
			StringWriter output = new StringWriter();
			Console.SetOut(output);
			try
			{
				call();
			}
			finally
			{
				Console.SetOut(console);
			}
			return output.ToString();
		}

		[Fact]
		public void WriteSystemInfoXML()
		{
			string location = NewFile("info.xml");
			File.WriteAllText(location, "old");

			Assert.True(utility.WriteSystemInfoXML("App", "1.2", location));
			XElement root = XElement.Load(location);
			Assert.Equal("root", root.Name.LocalName);
			Assert.Equal("App", root.Element("ApplicationName").Value);
			Assert.Equal("1.2", root.Element("ApplicationVersion").Value);
			Assert.Equal(System.Net.Dns.GetHostName(), root.Element("SystemName").Value);
			int ethernetCards = NetworkInterface.GetAllNetworkInterfaces().Count(card => card.NetworkInterfaceType == NetworkInterfaceType.Ethernet);
			Assert.Equal(ethernetCards, root.Elements("UniqueId").Count());

			string text = Path.Combine(folder, "info.txt");
			Assert.False(utility.WriteSystemInfoXML("App", "1.2", text));
			Assert.False(File.Exists(text));
			string other = Path.Combine(folder, "other.xml");
			Assert.False(utility.WriteSystemInfoXML("App", "", other));
			Assert.False(File.Exists(other));
		}

		[Fact]
		public void GetLicensesInDirectory()
		{
			Assert.Empty(utility.GetLicensesInDirectory(licenses));

			File.WriteAllText(Path.Combine(licenses, "a.lic"), "");
			File.WriteAllText(Path.Combine(licenses, "b.txt"), "");
			Directory.CreateDirectory(Path.Combine(licenses, "sub"));
			File.WriteAllText(Path.Combine(licenses, "sub", "c.lic"), "");
			Assert.Equal(new[] { Path.Combine(licenses, "a.lic") }, utility.GetLicensesInDirectory(licenses));

			Assert.Null(utility.GetLicensesInDirectory(Path.Combine(folder, "missing")));
		}

		[Fact]
		public void AddLicenseToDirectoryMovesTheLicenseIn()
		{
			string license = NewFile("a.lic");
			Assert.True(utility.AddLicenseToDirectory(license, licenses, false, false));
			Assert.False(File.Exists(license));
			Assert.True(File.Exists(Path.Combine(licenses, "a.lic")));

			// Already in the folder
			Assert.True(utility.AddLicenseToDirectory(Path.Combine(licenses, "a.lic"), licenses, false, false));
		}

		[Fact]
		public void AddLicenseToDirectoryRefuses()
		{
			Assert.False(utility.AddLicenseToDirectory(Path.Combine(folder, "missing.lic"), licenses, false, false));
			Assert.False(utility.AddLicenseToDirectory(NewFile("a.txt"), licenses, false, false));
			Assert.False(utility.AddLicenseToDirectory(NewFile("b.lic"), Path.Combine(folder, "missing"), false, false));
			Assert.False(utility.AddLicenseToDirectory(null, licenses, false, false));

			File.WriteAllText(Path.Combine(licenses, "c.lic"), "old");
			string license = NewFile("c.lic");
			Assert.False(utility.AddLicenseToDirectory(license, licenses, false, false));
			Assert.True(File.Exists(license));
			Assert.True(utility.AddLicenseToDirectory(license, licenses, true, false));
			Assert.Equal("", File.ReadAllText(Path.Combine(licenses, "c.lic")));
		}

		[Fact]
		public void AddLicenseToDirectoryReReadsWhenAsked()
		{
			AddLmreread();
			string license = NewFile("a.lic");
			bool added = false;
			string output = ConsoleOutput(() => added = utility.AddLicenseToDirectory(license, licenses, false, true));
			Assert.True(added);
			Assert.Contains("Re-reading a.lic", output);
		}

		[Fact]
		public void ReReadLicenseFiles()
		{
			Assert.False(utility.ReReadLicenseFiles(licenses));

			AddLmreread();
			Assert.True(utility.ReReadLicenseFiles(licenses));
		}
	}
}
