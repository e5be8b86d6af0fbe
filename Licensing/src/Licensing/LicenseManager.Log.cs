using System;
using System.IO;

namespace Licensing
{
	public partial class LicenseManager
	{
		// Appends a message as one line to the log file that Init() found in liclog.
		// Writes nothing when there is no log file.
		private void Log(string sMessage)
		{
			if (string.IsNullOrEmpty(m_dbgFile))
				return;

			File.AppendAllText(m_dbgFile, sMessage + Environment.NewLine);
		}
	}
}
