using System;
using System.IO;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.ServiceProcess;
using CydeTia;

namespace Licensing
{
	/// <summary>
	/// A managed utility class that handles the interaction with the license manager; gathering data and installing licenses.
	/// </summary>
	public class LicensingUtility
	{
		/// <summary>
		/// The Default ctor
		/// </summary>
		public LicensingUtility() {}

		/// <summary>
		/// Gets the hostname, MAC ID (MACs are also often called Host IDs) and adapter types and descriptions of all Ethernet network cards and writes them as XML to 'location'.
		/// </summary>
		/// <returns>True if the file was written, otherwise, false</returns>
		public bool WriteSystemInfoXML(string appName, string appVersion, string location)
		{
			// Built by string concatenation with no XML escaping, so an application name, version
			// or adapter description holding '<' or '&' yields a malformed file.
			string streamInfo = null;
			bool retValue = false;
			StreamWriter write;
			// Stays true when no old file exists, so a missing file is treated the same as one
			// deleted successfully.
			bool removedFile = true; // This is the assumption
			string machineId = null;

			// Any null or empty argument skips all work and returns false without touching the
			// file system.
			if (string.IsNullOrEmpty(appName) == false && string.IsNullOrEmpty(appVersion) == false && string.IsNullOrEmpty(location) == false)
			{
				// The extension check is case-insensitive, so "info.XML" is accepted while
				// "info.xml.bak" is rejected.
				FileInfo locationInfo = new FileInfo(location);
				// Check that we're exclusively an XML file
				if (locationInfo.Extension.ToLower() != ".xml")
				{
					return false;
				}

				machineId = System.Net.Dns.GetHostName();

				// Must be setting the system info for the licensing code to use
				streamInfo += "<root>";

				streamInfo += string.Format("<ApplicationName>{0}</ApplicationName><ApplicationVersion>{1}</ApplicationVersion><SystemName>{2}</SystemName>",
					appName, appVersion, machineId);

				// Get all network cards
				WriteAllMacs(ref streamInfo);

				// Finish off tags
				streamInfo += "</root>";

				// Only UnauthorizedAccessException is caught here; other delete failures, and any
				// failure in File.CreateText below, propagate to the caller instead of returning
				// false.
				if (File.Exists(location))
				{
					try
					{
						File.Delete(location);
					}
					catch (UnauthorizedAccessException ex)
					{
						Console.WriteLine(ex);
						removedFile = false;
					}
				}
				// If the old file could not be deleted nothing is written, so a stale file is
				// never silently kept while true is returned.
				if (removedFile)
				{
					// create a writer and open the file
					write = File.CreateText(location);
					write.WriteLine(streamInfo);
					write.Close();
					retValue = true;
				}
			}
			return retValue;
		}

		/// <summary>
		/// Check if the license service is running
		/// </summary>
		/// <returns>True if the service is running, otherwise, false</returns>
		public bool IsServiceRunning()
		{
			ServiceController serviceDescriptor = new ServiceController(GetServiceName());
			try
			{
				// ContinuePending counts as running because the service is resuming from a pause.
				if (serviceDescriptor.Status == ServiceControllerStatus.Running || serviceDescriptor.Status == ServiceControllerStatus.ContinuePending)
				{
					return true;
				}
			}
			catch (InvalidOperationException)
			{
				// Reading Status throws InvalidOperationException when the service is not
				// installed, so an absent service reads as not running.
				return false;
			}
			return false;
		}

		/// <summary>
		/// Check if the license service is installed on the machine
		/// </summary>
		/// <returns>True if the service is installed, otherwise, false</returns>
		public bool IsServiceInstalled()
		{
			ServiceController serviceDescriptor = new ServiceController(GetServiceName());
			try
			{
				// The value is unused; the read only probes whether the service exists, since a
				// missing service throws.
				ServiceControllerStatus test = serviceDescriptor.Status;
			}
			catch (InvalidOperationException)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Stops the license manager service
		/// </summary>
		/// <returns>Returns true if sucessfull</returns>
		public bool StopService()
		{
			ServiceController serviceDescriptor = new ServiceController(GetServiceName());

			try
			{
				// Stop only issues the request and does not wait, so true means the request was
				// accepted, not that the service has stopped.
				serviceDescriptor.Stop();
			}
			catch (InvalidOperationException)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Starts the license manager service
		/// </summary>
		/// <returns>Returns true if sucessfull</returns>
		public bool StartService()
		{
			ServiceController serviceDescriptor = new ServiceController(GetServiceName());

			try
			{
				// Start does not wait for the Running state; poll IsServiceRunning if the service
				// must be up before continuing.
				serviceDescriptor.Start();
			}
			catch (InvalidOperationException)
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Gets the name of the license manager service
		/// </summary>
		/// <returns>The name of the license manager service</returns>
		public string GetServiceName()
		{
			return "RENVENOR ESS LM";
		}

		/// <summary>
		/// Get a list of available licenses within 'desiredDirectory'
		/// </summary>
		/// <returns>Returns an array of type String containing all licenses or NULL if there is an error</returns>
		public string[] GetLicensesInDirectory(string desiredDirectory)
		{
			// Null signals a bad or missing directory, while an existing folder with no license
			// files gives an empty array.
			string[] licenseArray = null;
			if (string.IsNullOrEmpty(desiredDirectory))
				return licenseArray;

			if (!Directory.Exists(desiredDirectory))
				return licenseArray;

			string fileExtension = "*" + Format.FileExtensions.LicenseFormat;

			// Only the top folder is searched; licenses in subfolders are not listed.
			licenseArray = Directory.GetFiles(desiredDirectory, fileExtension, SearchOption.TopDirectoryOnly);
			return licenseArray;
		}

		/// <summary>
		/// Adds license 'licenseToMove' to licenseDirectory; if overwriteIfExists == true, an existing license with same name will be overwritten
		/// </summary>
		/// <returns>Returns true if sucessfull</returns>
		public bool AddLicenseToDirectory(string licenseToMove, string licenseDirectory, bool overwriteIfExists, bool reReadLicenseFiles)
		{
			if (string.IsNullOrEmpty(licenseToMove) == false && string.IsNullOrEmpty(licenseDirectory) == false)
			{
				// First see if the file exists
				if (File.Exists(licenseToMove) == false)
				{
					Console.WriteLine("::AddLicenseToDirectory ~ {0} doesn't exist", licenseToMove);
					return false;
				}

				FileInfo fileInfo = new FileInfo(licenseToMove);

				// Next see that it has the correct extension
				string fileExtension = fileInfo.Extension;
				// The comparison ignores case, so an upper-case extension is still treated as a
				// license file.
				if (string.Compare(fileExtension, Format.FileExtensions.LicenseFormat, StringComparison.InvariantCultureIgnoreCase) != 0)
				{
					Console.WriteLine("::AddLicenseToDirectory ~ not a license file");
					return false;
				}

				// At this point, success is guaranteed if the license is already in the right directory
				if (string.Compare(fileInfo.Directory.ToString(), licenseDirectory) == 0)
				{
					Console.WriteLine("::AddLicenseToDirectory ~ Already in directory");
					return true;
				}

				// Make sure that the license directory exists
				if (!Directory.Exists(licenseDirectory))
				{
					Console.WriteLine("::AddLicenseToDirectory ~ {0} doesn't exist", licenseDirectory);
					return false;
				}

				// Now see if the file is already in the desired directory
				string destinationFile = licenseDirectory + "\\" + fileInfo.Name;

				// If it does and we want to overwrite, then go ahead and delete it
				if (File.Exists(destinationFile))
				{
					if (overwriteIfExists == true)
					{
						// The existing copy is deleted before the move because File.Move throws
						// when the destination exists; this delete is outside the try, so its
						// failure propagates.
						File.Delete(destinationFile);
					}
					else
					{
						Console.WriteLine("::AddLicenseToDirectory ~ {0} already exists", destinationFile);
						return false;
					}
				}

				// All is well, so go ahead and move the file
				try
				{
					// A move, not a copy: the source file no longer exists at its original path
					// afterwards.
					File.Move(licenseToMove, destinationFile);

					// Re-read the license files if desired
					if (reReadLicenseFiles == true)
					{
						// The reload's boolean result is ignored, so a failed reload still returns
						// true once the move succeeded.
						ReReadLicenseFiles(licenseDirectory);
					}
				}
				catch (Exception ex)
				{
					Console.WriteLine(ex);
					return false;
				}

				return true;
			}
			else
			{
				Console.WriteLine("::AddLicenseToDirectory ~ NULL PARAM");
				return false;
			} // End else if the license and directory are not null
		}

		public bool ReReadLicenseFiles(string licenseDirectory)
		{
			// The reload tool is expected to sit in the license directory itself.
			string licenseService = licenseDirectory + "\\" + "lmreread.exe";
			if (!File.Exists(licenseService))
			{
				Console.WriteLine("::ReReadLicenseFiles not updating license service as cannot find {0}", "lmreread.exe");
				return false;
			}
			ProcessStartInfo procStartInfo = new ProcessStartInfo(licenseService);
			procStartInfo.CreateNoWindow = true;
			procStartInfo.UseShellExecute = false;
			// Redirect the output stream of the child process.
			procStartInfo.RedirectStandardOutput = true;

			// Runs from the license directory so the tool works relative to the license files it
			// rereads.
			procStartInfo.WorkingDirectory = licenseDirectory;
			procStartInfo.Arguments = "-all";
			// Start the process
			Process proc = Process.Start(procStartInfo);

			// Read the output
			Console.WriteLine(proc.StandardOutput.ReadToEnd());
			// This check comes after StandardOutput is already read, so a null process would throw
			// before reaching it.
			if (proc == null)
			{
				Console.WriteLine("InstallLicense not able to run {0}", "lmreread.exe");
				return false;
			}

			// Wait for exit
			proc.WaitForExit();

			return proc.ExitCode == 0;
		}

		/// <summary>
		/// Nested procedure for obtaining all MACs from network cards that are Ethenet
		/// </summary>
		/// <param name="stream">The xml string the network card entries are appended to</param>
		private void WriteAllMacs(ref string stream)
		{
			if (stream == null)
				return;
			// Get all network cards
			NetworkInterface[] ifaces = NetworkInterface.GetAllNetworkInterfaces();

			for (int i = 0; i < ifaces.Length; i++)
			{
				NetworkInterface currentCard = ifaces[i];
				// Only Ethernet adapters are listed; wireless, loopback and tunnel interfaces are
				// skipped.
				if (currentCard == null || currentCard.NetworkInterfaceType != NetworkInterfaceType.Ethernet)
					continue;
				// PhysicalAddress.ToString gives hex digits with no separators, e.g. twelve
				// characters for a six-byte address.
				stream += string.Format("<UniqueId><MacAddress>{0}</MacAddress><AdapterType>{1}</AdapterType><Caption>{2}</Caption></UniqueId>",
					currentCard.GetPhysicalAddress().ToString(), currentCard.NetworkInterfaceType.ToString(), currentCard.Description);
			}

			return;
		}
	} // End class
} // Licensing Namespace
