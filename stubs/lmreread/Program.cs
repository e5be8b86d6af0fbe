// Stand-in for lmreread.exe, the licence server's tool that has the server re-read its licence
// files. The licence server can't be had here, so this only lists the licence files of its
// working folder that it would have the server re-read; LicensingUtility starts it with -all.
using System;
using System.IO;

namespace lmreread
{
	class Program
	{
		static int Main(string[] args)
		{
			foreach (string licenseFile in Directory.GetFiles(Directory.GetCurrentDirectory(), "*.lic"))
			{
				Console.WriteLine("Re-reading {0}", Path.GetFileName(licenseFile));
			}
			return 0;
		}
	}
}
