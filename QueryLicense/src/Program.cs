using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

namespace QueryLicense
{
    /// <summary>
    /// Exit codes follow the enum below. Failures are negative, the two licensed outcomes are
    /// positive, and 0 means nothing was checked.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Main casts these values to int and returns them as the process exit code, so changing a
        /// number changes what callers see.
        /// </summary>
        public enum RETURN_VALUE
        {
            GuidIsNotLicense = -1000,
            NoLicenseFilesFound = -1001,
            NoVersionNumberFound = -1002,
            InvalidRootFolder = -1003,
            InvalidGUID = -1004,
            Nothing = 0,
            GuidIsLicensed = 1000,
            FeatureIsLicensed = 1001
        }

        static int Main(string[] args)
        {
            //code that needs to support guids that are passed over the command line...
            args = CreateArgs(System.Environment.CommandLine);

            //this attaches the resolver...
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(FlexAssemblyResolver);

            Guid g = new Guid();
            string version = string.Empty;

            //setting up the starting path...
            string path = Assembly.GetEntryAssembly().Location;
            // This strips the file name and leaves the folder of the running exe, which is the
            // default search root.
            path = path.Substring(0, path.LastIndexOf(Path.DirectorySeparatorChar));
            string feature = string.Empty;

            if (args != null)
            {
                int length = args.GetLength(0);
                // The program path is always present as args[0], so the user's values start at
                // args[1]. With none given, the calling sequence is shown.
                if (length > 1)
                {
                    try
                    {
                        // Text that does not parse as a Guid throws here and is taken as a feature
                        // name. In that case g stays Guid.Empty.
                        g = new Guid(args[1]);
                        Console.WriteLine(string.Format("You asked for GUID : {0}", g.ToString()));
                    }
                    catch (Exception)
                    {
                        try
                        {
                            feature = args[1];
                            Console.WriteLine(string.Format("You asked for Feature : {0}", feature));
                        }
                        catch (Exception)
                        {
                            Console.WriteLine("Invalid GUID.");
                            return (int)RETURN_VALUE.InvalidGUID;
                        }
                    }

                    if (length >= 3)
                    {
                        // The version is upper-cased before lookup, so "v5" and "V5" are the same
                        // request.
                        version = args[2].ToUpperInvariant();
                        Console.WriteLine(string.Format("You asked for Version : {0}", version));
                    }
                    else
                    {
                        Console.WriteLine("No Version number provided");
                        return (int)RETURN_VALUE.NoVersionNumberFound;
                    }

                    if (length >= 4)
                    {
                        // Windows paths are case-insensitive, so upper-casing does not change
                        // which folder is found.
                        string tPath = args[3].ToUpperInvariant();
                        if (Directory.Exists(tPath))
                        {
                            path = tPath;
                        }
                        else
                        {
                            Console.WriteLine(string.Format("The path you entered '{0}' does not exist.", args[3].ToUpperInvariant()));
                            return (int)RETURN_VALUE.InvalidRootFolder;
                        }
                    }
                    Console.WriteLine(string.Format("Your starting path is {0}", path));
                }
                else
                {
                    Console.WriteLine("The calling sequence should be: QueryLicense Guid Version Root_Folder -or-");
                    Console.WriteLine("                                QueryLicense Feature Version Root_Folder");
                    return (int)RETURN_VALUE.Nothing;
                }


                string[] filePaths;
                List<string> foundFileList;

                try
                {
                    // This searches the root and all its subfolders. Unreadable subfolders throw,
                    // and that is reported below as NoLicenseFilesFound.
                    filePaths = Directory.GetFiles(path, "*.LIC", SearchOption.AllDirectories);
                    if (filePaths != null && filePaths.Length == 0)
                    {
                        Console.WriteLine(string.Format("There were no license files found in '{0}'.", path));
                        return (int)RETURN_VALUE.NoLicenseFilesFound;
                    }
                    else
                    {
                        foundFileList = new List<string>();
                        foreach (string f in filePaths)
                        {
                            // Only distinct folders are kept, because the license manager is
                            // pointed at a folder, not a file. For example, C:\A\x.LIC and
                            // C:\A\y.LIC give the single entry C:\A.
                            if (!foundFileList.Contains(f.Substring(0, f.LastIndexOf(Path.DirectorySeparatorChar))))
                            {
                                foundFileList.Add(f.Substring(0, f.LastIndexOf(Path.DirectorySeparatorChar)));
                            }
                        }
                    }

                    if (foundFileList != null && foundFileList.Count > 0)
                    {
                        // An embedded OS is reported licensed without reading any file. The
                        // Guid.Empty test sends feature requests past the GUID lookup.
                        if (IsEmbeddedOS() || (!Guid.Empty.Equals(g) && IsGuidLicensed(g, version, ref foundFileList)))
                        {
                            Console.WriteLine("Is Licensed...");
                            return (int)RETURN_VALUE.GuidIsLicensed;
                        }
                        else if (IsFeatureLicensed(feature, version, ref foundFileList, out version))
                        {
                            // The out argument overwrote version, so this prints the value
                            // GetUserInfo returned, not the requested version.
                            Console.WriteLine(version);
                            return (int)RETURN_VALUE.FeatureIsLicensed;
                        }
                        else
                        {
                            Console.WriteLine("Is NOT Licensed...");
                            return (int)RETURN_VALUE.GuidIsNotLicense;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure during the search or the checks ends up as NoLicenseFilesFound.
                    Console.WriteLine(ex.Message);
                    return (int)RETURN_VALUE.NoLicenseFilesFound;
                }
            }
            // This is reached only when args is null, or in the unlikely case that the folder list
            // ends up empty.
            return (int)RETURN_VALUE.Nothing;
        }

        /// <summary>
        /// this will determine if a feature licensed...
        /// </summary>
        /// <param name="userFeature"></param>
        /// <param name="strVersion"></param>
        /// <param name="foundFileList"></param>
        /// <param name="userDate"></param>
        /// <returns></returns>
        static bool IsFeatureLicensed(string userFeature, string strVersion, ref List<string> foundFileList, out string userDate)
        {
            bool isFeat = false;
            // One manager is reused for every folder by moving its license location.
            Licensing.LicenseManager manager = new Licensing.LicenseManager();
            manager.Init();
            userDate = string.Empty;
            // Every folder is queried with no early exit. isFeat stays true once any folder
            // returns a nonempty value, while userDate keeps whatever the last query wrote.
            foreach (string s in foundFileList)
            {
                manager.SetLicenseLocation(s);
                if (manager != null && manager.GetUserInfo(userFeature, strVersion, out userDate) && userDate != null && userDate.Length > 0)
                {
                    isFeat = true;
                }
            }
            manager.Dispose();
            return isFeat;
        }

        /// <summary>
        /// Determines if a GUID is licensed...
        /// </summary>
        /// <param name="userGuid"></param>
        /// <param name="strVersion"></param>
        /// <param name="foundFileList"></param>
        /// <returns></returns>
        static bool IsGuidLicensed(Guid userGuid, string strVersion, ref List<string> foundFileList)
        {
            int daysLeft = -1;
            bool isLic = false;
            // The first folder that grants the license decides the result, and later folders are
            // not consulted.
            Licensing.LicenseManager manager = new Licensing.LicenseManager();
            manager.Init();
            foreach (string s in foundFileList)
            {
                manager.SetLicenseLocation(s);
                if (manager.AcquireLicense(userGuid, strVersion))
                {
                    bool isExpired;
                    // isExpired marks a time-limited license. Only then are the remaining days
                    // fetched.
                    manager.WillExpire(userGuid, strVersion, out isExpired);
                    if (isExpired)
                    {
                        manager.GetDaysLeft(userGuid, strVersion, out daysLeft);
                        // Nothing is printed when GetDaysLeft reports zero or less.
                        if (daysLeft > 0)
                        {
                            Console.WriteLine(string.Format("Days left : {0}", daysLeft.ToString()));
                        }
                    }
                    // The acquired license is freed before the manager is disposed.
                    manager.FreeLicense(userGuid);
                    manager.Dispose();
                    return true;
                }
            }
            manager.Dispose();
            return isLic;
        }

        /// <summary>
        /// This provides exe with the ability to access the resources in
        /// the dll in the same folder that they are in.
        /// </summary>
        static Assembly FlexAssemblyResolver(object sender, ResolveEventArgs args)
        {
            // The resolver returns null for every assembly except ADResource2, which lets normal
            // resolution failure happen for the rest.
            try
            {
                string strFile = string.Empty;
                Assembly assembly = null;
                //only worry about our assembly resources...
                if (args.Name.StartsWith("ADResource2"))
                {
                    //set up our path
                    string platform = "x86";
                    if (Environment.Is64BitProcess)
                    {
                        //found a 64 bit box...
                        platform = "x64";
                    }

                    string tPath = Assembly.GetEntryAssembly().Location;
                    //this assumes that the subfolder containing the platform specific assembly is x86 or x64...
                    strFile = tPath.Substring(0, tPath.LastIndexOf(Path.DirectorySeparatorChar)) + string.Format("\\{0}\\{1}", platform, args.Name.Substring(0, args.Name.IndexOf(",")) + ".dll");
                }

                //the real magic, just load the file...
                if (strFile.Length > 0 && File.Exists(strFile))
                {
                    assembly = Assembly.LoadFile(strFile);
                }
                return assembly;
            }
            catch (Exception)
            {
                // Any exception while building the path or loading the file ends up here.
                Console.WriteLine("The required assembly (ADResource2) was not found.");
                return null;
            }
        }

        /// <summary>
        /// Converts a string into command line argument array, while mantaining
        /// quoted blocks inside the args;
        /// 
        /// This method has the following features:
        /// - Spaces inside quoted blocks do not split the argument
        /// - Quotes are removed from each argument
        /// - Double quoted ("") characters are turned into single quotes
        /// </summary>
        /// <param name="commandLine">Command Line string to parse</param>
        /// <returns>cleaned up command line</returns>
        public static string[] CreateArgs(string commandLine)
        {
            // Example: QueryLicense "My Feature" V5 gives ["QueryLicense", "My Feature", "V5"].
            StringBuilder sb = new StringBuilder(commandLine);
            bool inString = false;
            // First check for quoted strings and replace spaces
            // outside of them with a character we can split on later
            for (int i = 0; i < sb.Length; i++)
            {
                // Each quote toggles the state, so an unclosed quote keeps the rest of the line as
                // one argument.
                if (sb[i] == '\"')
                    inString = !inString;
                // Only the space character splits arguments. Tabs stay inside an argument.
                if (sb[i] == ' ' && !inString)
                    sb[i] = '\n';
            }
            // RemoveEmptyEntries collapses runs of spaces, so no empty arguments appear.
            String[] args = sb.ToString().Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            // Clean up quote blocks
            for (int i = 0; i < args.Length; i++)
                args[i] = ClearQuotes(args[i]);
            return args;
        }

        /// <summary>
        /// Clears quotes out of a string. Removes quotes and replaces
        /// doulbe quotes with single quotes. Strings without quotes 
        /// are passed back as is.
        /// </summary>
        /// <param name="stringWithQuotes">Quoted string</param>
        /// <returns></returns>
        private static string ClearQuotes(string stringWithQuotes)
        {
            int idx;

            // return as is if no quotes found
            if ((idx = stringWithQuotes.IndexOf('\"')) == -1)
                return stringWithQuotes;

            StringBuilder sb = new StringBuilder(stringWithQuotes);
            for (int i = idx; i < sb.Length; i++)
            {
                if (sb[i] == '\"')
                {
                    // Replace double quote and keep 1 quote
                    if (i != sb.Length - 1)
                    {
                        // For a doubled quote the index moves onto the second quote, so that one
                        // is removed and the first is kept. For example, say ""hi"" becomes say
                        // "hi".
                        if (sb[i + 1] == '\"')
                            i++;
                    }
                    // remove quotes
                    sb.Remove(i--, 1);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// This will determine if the current OS is and embedded OS..
        /// </summary>
        /// <returns>True if embedded, false if not embedded</returns>
        private static bool IsEmbeddedOS()
        {
            RegistryKey scKey = Registry.LocalMachine;
            RegistryKey rkSubey = scKey.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\ProductOptions", false);
            if (rkSubey != null)
            {
                string strKey = string.Empty;
                // ProductSuite is a multi-string value. Its parts are joined and searched as one
                // string, and a missing key or value counts as not embedded.
                string[] keyValue = (string[])rkSubey.GetValue("ProductSuite");
                if (keyValue != null)
                {
                    foreach (string s in keyValue)
                    {
                        strKey += s;
                    }
                    if (strKey.Contains("EmbeddedNT"))
                        return true;
                    else
                        return false;
                }
                else
                    return false;

            }
            else
                return false;
        }
    }
}
