using System;
using System.Runtime.InteropServices;

namespace Licensing
{
	// Manages licenses for an application.
	// Supports the obtaining of licenses for an application so the application can enforce licensing for its various features.
	//
	// This class is designed for a single application to use. Any application, including those designed for unmanaged environments, 
	// will need an instance of this class created if it requires the licensing functionality.
	public partial class LicenseManager : IDisposable
	{
		///////////////////////////////////////////////////////////////////////////
		// Licensing event handler definitions

		// A handler for a license server reconnected event
		public event ServerReconnectedHandler OnLicenseServerReconnected;

		///////////////////////////////////////////////////////////////////////////
		// Construction / Destruction

		// Constructor
		public LicenseManager()
		{
			// These fields are reset before the backend object is created, so the object starts
			// out uninitialized with no log file set.
			m_bInitialized = false;
			m_pManager = null;
			// Until Init() reads the machine-level liclog variable, m_dbgFile stays null.
			m_dbgFile = null;

			// The reconnect handler is attached here, in the constructor, so reconnect events are
			// forwarded to subscribers even before Init() succeeds.
			m_pManager = new FlexManager();
			// The backend raises this event, and AnnounceReconnection logs it and passes it on
			// through OnLicenseServerReconnected; callers never subscribe to the backend directly.
			m_pManager.OnReconnected += AnnounceReconnection;
		}

		///////////////////////////////////////////////////////////////////////////
		// Public System Methods

		// Initializes the license manager
		// Can be called multiple times without side effects
		[return: MarshalAs(UnmanagedType.U1)]
		public bool Init()
		{
			// Check if we have already been initialized.
			// We don't want to simply let the base implementation handle
			// multiple initialization calls, because we would be recording
			// log entries for those superfluous calls.
			// By returning here, we can avoid that.
			if (m_bInitialized)
			{
				// A repeated call returns here without calling the backend again, writing a log
				// line or reading liclog again, so the log path stays whatever the first
				// successful call found.
				return true;
			}

			// Time this function so we can 
			// use Log() to output the result.
			DateTime start = DateTime.Now;
			// Timing uses only the time-of-day parts of the two readings. For example, a start of
			// 10:00:00.250 and an end of 10:00:01.000 give 750ms.
			TimeSpan t1 = start.TimeOfDay;
			// Initialize the license manager
			m_bInitialized = m_pManager.Init();
			// The end time is taken right after the backend call, so the measured time covers only
			// that call and not the liclog lookup or the logging that follow.
			DateTime end = DateTime.Now;
			// This subtraction gives the duration that goes into the log line below, in whole and
			// fractional milliseconds.
			TimeSpan t2 = end.TimeOfDay - t1;
			// elapsed_time is static, so every instance shares it, and each timed call overwrites
			// it. It is only meaningful in the Log call that follows straight after.
			elapsed_time = t2.TotalMilliseconds;

			// Try to acquire the location of a file that will
			// act as a log for all licensing activities.
			m_dbgFile = Environment.GetEnvironmentVariable("liclog",
				EnvironmentVariableTarget.Machine);

			// Log the result of our initialization
			Log(String.Format("::Init() returned : {0} in {1}ms", m_bInitialized, elapsed_time));

			// Return the result of this function
			return m_bInitialized;
		}

		// Returns whether our license manager is initialized
		[return: MarshalAs(UnmanagedType.U1)]
		public bool IsInit()
		{
			// Return the current initialization state of the manager
			return m_bInitialized;
		}

		// Acquires a license for a feature
		[return: MarshalAs(UnmanagedType.U1)]
		public bool AcquireLicense(Guid guid, string sVersion)
		{
			// Every public call made before Init() succeeds, or after Dispose, returns false here.
			// It does not touch the backend and writes nothing to the log.
			if (!m_bInitialized)
				return false;

			// Time the acquire and log it for diagnostics
			// Time this function so we can 
			// use Log() to output the result.
			DateTime start = DateTime.Now;
			// This uses the same timing pattern as Init. Only the backend call falls between the
			// start and end readings.
			TimeSpan t1 = start.TimeOfDay;
			// Acquire the license
			bool bResult = m_pManager.AcquireLicense(guid, sVersion);
			DateTime end = DateTime.Now;
			TimeSpan t2 = end.TimeOfDay - t1;
			elapsed_time = t2.TotalMilliseconds;

			// Log the results of our license acquisition request
			Log(String.Format("::AcquireLicense({0}, {1}) returned : {2} in {3}ms",
				guid.ToString(), sVersion, bResult, elapsed_time));

			// Return the result of our license acquisition query
			return bResult;
		}

		// Acquires a license for a feature
		[return: MarshalAs(UnmanagedType.U1)]
		public bool AcquireLicense(string sFeature, string sVersion)
		{
			// fail if not initialized
			if (!m_bInitialized)
				return false;

			// Time the acquire and log it for diagnostics
			// Time this function so we can 
			// use Log() to output the result.
			DateTime start = DateTime.Now;
			// The string overload is timed and logged the same way as the Guid overload. The only
			// difference is that the log line shows the feature name.
			TimeSpan t1 = start.TimeOfDay;
			// Acquire the license
			bool bResult = m_pManager.AcquireLicense(sFeature, sVersion);
			DateTime end = DateTime.Now;
			TimeSpan t2 = end.TimeOfDay - t1;
			elapsed_time = t2.TotalMilliseconds;

			// Log the results of our license acquisition request
			Log(String.Format("::AcquireLicense({0}, {1}) returned : {2} in {3}ms",
				sFeature, sVersion, bResult, elapsed_time));

			// Return the result of our license acquisition query
			return bResult;
		}

		// Frees a license for a feature
		[return: MarshalAs(UnmanagedType.U1)]
		public bool FreeLicense(Guid guid)
		{
			// FreeLicense is neither timed nor logged with its result. Only the attempt is
			// recorded, and it is recorded before the backend call.
			if (!m_bInitialized)
				return false;

			// Log the attempt to free this license
			Log(String.Format("::FreeLicense({0}", guid.ToString()));

			// Attempt to free the license and return the result
			return m_pManager.FreeLicense(guid);
		}

		// Frees a license for a feature
		[return: MarshalAs(UnmanagedType.U1)]
		public bool FreeLicense(string sFeature)
		{
			// fail if not initialized
			if (!m_bInitialized)
				return false;

			// Log the attempt to free this license
			Log(String.Format("::FreeLicense({0})", sFeature));

			// Attempt to free the license and return the result
			return m_pManager.FreeLicense(sFeature);
		}

		// Tells the license manager where to find license files
		// to check upon successful call will cause the release of
		// all currently acquired licenses
		[return: MarshalAs(UnmanagedType.U1)]
		public bool SetLicenseLocation(string sLocation)
		{
			// A successful call here releases every license acquired so far, as the method's own
			// comment says, so callers must acquire them again afterwards.
			if (!m_bInitialized)
				return false;

			// Time the call so we can 
			// use Log() to output the result.
			DateTime start = DateTime.Now;
			// The location is written to the log line along with the result.
			TimeSpan t1 = start.TimeOfDay;
			// Set the license location
			bool bResult = m_pManager.SetLicenseLocation(sLocation);
			DateTime end = DateTime.Now;
			TimeSpan t2 = end.TimeOfDay - t1;
			elapsed_time = t2.TotalMilliseconds;

			// Log the results of our license location response
			Log(String.Format("::SetLicenseLocation({0}) returned : {1} in {2}ms",
				sLocation, bResult, elapsed_time));

			// Return the result of our license location setting function
			return bResult;
		}

		// Returns the API version defined for this license manager
		[return: MarshalAs(UnmanagedType.U1)]
		public bool GetAPIVersion(out string sVersion)
		{
			// fail if not initialized
			if (!m_bInitialized)
			{
				// The out parameter must be assigned before returning, so a failed call yields
				// null. Callers should check the return value rather than test the string.
				sVersion = null;
				return false;
			}

			// Time the call so we can 
			// use Log() to output the result.
			DateTime start = DateTime.Now;
			// The API version is logged between asterisks, so an empty string can be seen in the
			// log.
			TimeSpan t1 = start.TimeOfDay;
			// Acquire the API version
			bool bResult = m_pManager.GetAPIVersion(out sVersion);
			DateTime end = DateTime.Now;
			TimeSpan t2 = end.TimeOfDay - t1;
			elapsed_time = t2.TotalMilliseconds;

			// Log the results of our license version query
			Log(String.Format("::GetAPIVersion(*{0}*) returned : {1} in {2}ms",
				sVersion, bResult, elapsed_time));

			// Return the result of our license expiry retrieval
			return bResult;
		}

		// Returns the number of days left if the feature expires in the version specified
		[return: MarshalAs(UnmanagedType.U1)]
		public bool GetDaysLeft(Guid guid, string sVersion, out int lDaysLeft)
		{
			// fail if not initialized
			if (!m_bInitialized)
			{
				// On failure lDaysLeft is 0, which looks the same as a license with no days left,
				// so the bool result is the only way to tell the two apart.
				lDaysLeft = 0;
				return false;
			}

			// Time the call so we can 
			// use Log() to output the result.
			DateTime start = DateTime.Now;
			// The value written to the log is the one the backend returned, even when the call
			// fails.
			TimeSpan t1 = start.TimeOfDay;
			// Acquire the number of days left on the an activated license
			bool bResult = m_pManager.GetDaysLeft(guid, sVersion, out lDaysLeft);
			DateTime end = DateTime.Now;
			TimeSpan t2 = end.TimeOfDay - t1;
			elapsed_time = t2.TotalMilliseconds;

			// Log the results of our version expiry calculation
			Log(String.Format("::GetDaysLeft({0}, {1}, *{2}*) returned : {3} in {4}ms",
				guid.ToString(), sVersion, lDaysLeft, bResult, elapsed_time));

			// Return the result of our license expiry retrieval
			return bResult;
		}

		// Returns the number of days left if the feature expires in the version specified
		[return: MarshalAs(UnmanagedType.U1)]
		public bool GetDaysLeft(string sFeature, string sVersion, out int lDaysLeft)
		{
			// fail if not initialized
			if (!m_bInitialized)
			{
				lDaysLeft = 0;
				return false;
			}

			// Time the call so we can 
			// use Log() to output the result.
			DateTime start = DateTime.Now;
			TimeSpan t1 = start.TimeOfDay;
			// Acquire the number of days left on an activated license
			bool bResult = m_pManager.GetDaysLeft(sFeature, sVersion, out lDaysLeft);
			DateTime end = DateTime.Now;
			TimeSpan t2 = end.TimeOfDay - t1;
			elapsed_time = t2.TotalMilliseconds;

			// Log the results of our version expiry calculation
			Log(String.Format("::GetDaysLeft({0}, {1}, *{2}*) returned : {3} in {4}ms",
				sFeature, sVersion, lDaysLeft, bResult, elapsed_time));

			// Return the result of our license expiry retrieval
			return bResult;
		}

		// Returns whether the feature has any days left if the feature expires in the version specified
		[return: MarshalAs(UnmanagedType.U1)]
		public bool HasDaysLeft(Guid guid, string sVersion, out bool bDaysLeft)
		{
			// fail if not initialized
			if (!m_bInitialized)
			{
				// On failure bDaysLeft is false, which looks like "no days left". Check the return
				// value first.
				bDaysLeft = false;
				return false;
			}

			// Time the call so we can 
			// use Log() to output the result.
			DateTime start = DateTime.Now;
			TimeSpan t1 = start.TimeOfDay;
			// Acquire any days left on a license
			bool bResult = m_pManager.HasDaysLeft(guid, sVersion, out bDaysLeft);
			DateTime end = DateTime.Now;
			TimeSpan t2 = end.TimeOfDay - t1;
			elapsed_time = t2.TotalMilliseconds;

			// Log the results of our version expiry calculation
			Log(String.Format("::HasDaysLeft({0}, {1}, *{2}*) returned : {3} in {4}ms",
				guid.ToString(), sVersion, bDaysLeft, bResult, elapsed_time));

			// Return the result of our license expiry retrieval
			return bResult;
		}

		// Returns whether the feature has any days left if the feature expires in the version specified
		[return: MarshalAs(UnmanagedType.U1)]
		public bool HasDaysLeft(string sFeature, string sVersion, out bool bDaysLeft)
		{
			// fail if not initialized
			if (!m_bInitialized)
			{
				bDaysLeft = false;
				return false;
			}

			// Time the call so we can 
			// use Log() to output the result.
			DateTime start = DateTime.Now;
			TimeSpan t1 = start.TimeOfDay;
			// Acquire any days left on a license
			bool bResult = m_pManager.HasDaysLeft(sFeature, sVersion, out bDaysLeft);
			DateTime end = DateTime.Now;
			TimeSpan t2 = end.TimeOfDay - t1;
			elapsed_time = t2.TotalMilliseconds;

			// Log the results of our version expiry calculation
			Log(String.Format("::HasDaysLeft({0}, {1}, *{2}*) returned : {3} in {4}ms",
				sFeature, sVersion, bDaysLeft, bResult, elapsed_time));

			// Return the result of our license expiry retrieval
			return bResult;
		}

		// Returns whether our version of the product will expire or not
		[return: MarshalAs(UnmanagedType.U1)]
		public bool WillExpire(Guid guid, string sVersion, out bool bWillExpire)
		{
			// fail if not initialized
			if (!m_bInitialized)
			{
				// On failure bWillExpire is false, which reads as "never expires". Only trust it
				// when the method returns true.
				bWillExpire = false;
				return false;
			}

			// Time the call so we can 
			// use Log() to output the result.
			DateTime start = DateTime.Now;
			TimeSpan t1 = start.TimeOfDay;
			// Acquire the number of days left on the evaluation license
			bool bResult = m_pManager.WillExpire(guid, sVersion, out bWillExpire);
			DateTime end = DateTime.Now;
			TimeSpan t2 = end.TimeOfDay - t1;
			elapsed_time = t2.TotalMilliseconds;

			// Log the results of our will expire calculation
			Log(String.Format("::WillExpire({0}, {1}, *{2}*) returned {3} in {4}ms",
				guid.ToString(), sVersion, bWillExpire, bResult, elapsed_time));

			// Return the result of our license expiry retrieval
			return bResult;
		}

		// Returns whether our version of the product will expire or not
		[return: MarshalAs(UnmanagedType.U1)]
		public bool WillExpire(string sFeature, string sVersion, out bool bWillExpire)
		{
			// fail if not initialized
			if (!m_bInitialized)
			{
				bWillExpire = false;
				return false;
			}

			// Time the call so we can 
			// use Log() to output the result.
			DateTime start = DateTime.Now;
			TimeSpan t1 = start.TimeOfDay;
			// Acquire the number of days left on the evaluation license
			bool bResult = m_pManager.WillExpire(sFeature, sVersion, out bWillExpire);
			DateTime end = DateTime.Now;
			TimeSpan t2 = end.TimeOfDay - t1;
			elapsed_time = t2.TotalMilliseconds;

			// Log the results of our will expire calculation
			Log(String.Format("::WillExpire({0}, {1}, *{2}*) returned {3} in {4}ms",
				sFeature, sVersion, bWillExpire, bResult, elapsed_time));

			// Return the result of our license expiry retrieval
			return bResult;
		}

		// Returns a comma separated list of users currently using a specified feature
		[return: MarshalAs(UnmanagedType.U1)]
		public bool GetUsersOfFeature(Guid guid, out string sUsers)
		{
			// fail if not initialized
			if (!m_bInitialized)
			{
				// A failed call gives null rather than an empty list of users.
				sUsers = null;
				return false;
			}

			// Time the call so we can 
			// use Log() to output the result.
			DateTime start = DateTime.Now;
			TimeSpan t1 = start.TimeOfDay;
			// Acquire the users on this license
			bool bResult = m_pManager.GetUsersOfFeature(guid, out sUsers);
			DateTime end = DateTime.Now;
			TimeSpan t2 = end.TimeOfDay - t1;
			elapsed_time = t2.TotalMilliseconds;

			// Log the results of our license user query
			Log(String.Format("::GetUsersOfFeature({0}, *{1}*) returned : {2} in {3}ms",
				guid.ToString(), sUsers, bResult, elapsed_time));

			// Return the result of our user query
			return bResult;
		}

		// Returns a comma separated list of users currently using a specified feature
		[return: MarshalAs(UnmanagedType.U1)]
		public bool GetUsersOfFeature(string sFeature, out string sUsers)
		{
			// fail if not initialized
			if (!m_bInitialized)
			{
				sUsers = null;
				return false;
			}

			// Time the call so we can 
			// use Log() to output the result.
			DateTime start = DateTime.Now;
			TimeSpan t1 = start.TimeOfDay;
			// Acquire the users of this feature
			bool bResult = m_pManager.GetUsersOfFeature(sFeature, out sUsers);
			DateTime end = DateTime.Now;
			TimeSpan t2 = end.TimeOfDay - t1;
			elapsed_time = t2.TotalMilliseconds;

			// Log the results of our license user query
			Log(String.Format("::GetUsersOfFeature({0}, *{1}*) returned : {2} in {3}ms",
				sFeature, sUsers, bResult, elapsed_time));

			// Return the result of our user query
			return bResult;
		}

		// Returns the metered value of a license, if there is no metering for the license
		// the function will return zero and success
		[return: MarshalAs(UnmanagedType.U1)]
		public bool GetMeteredValue(Guid guid, string sVersion, out int lValue)
		{
			// fail if not initialized
			if (!m_bInitialized)
			{
				// Both a failed call and a license with no metering give 0. The return value is
				// what separates them: false for failure, true with 0 for no metering.
				lValue = 0;
				return false;
			}

			// Time the call so we can 
			// use Log() to output the result.
			DateTime start = DateTime.Now;
			TimeSpan t1 = start.TimeOfDay;
			// Acquire the metered value of a license
			bool bResult = m_pManager.GetMeteredValue(guid, sVersion, out lValue);
			DateTime end = DateTime.Now;
			TimeSpan t2 = end.TimeOfDay - t1;
			elapsed_time = t2.TotalMilliseconds;

			// Log the results of our metered value
			Log(String.Format("::GetMeteredValue({0}, {1}, *{2}*) returned : {3} in {4}ms",
				guid.ToString(), sVersion, lValue, bResult, elapsed_time));

			// Return the result of our user query
			return bResult;
		}

		// Returns the metered value of a license, if there is no metering for the license
		// the function will return zero and success
		[return: MarshalAs(UnmanagedType.U1)]
		public bool GetMeteredValue(string sFeature, string sVersion, out int lValue)
		{
			// fail if not initialized
			if (!m_bInitialized)
			{
				lValue = 0;
				return false;
			}

			// Time the call so we can 
			// use Log() to output the result.
			DateTime start = DateTime.Now;
			TimeSpan t1 = start.TimeOfDay;
			// Acquire the metered value of a license
			bool bResult = m_pManager.GetMeteredValue(sFeature, sVersion, out lValue);
			DateTime end = DateTime.Now;
			TimeSpan t2 = end.TimeOfDay - t1;
			elapsed_time = t2.TotalMilliseconds;

			// Log the results of our metered value
			Log(String.Format("::GetMeteredValue({0}, {1}, *{2}*) returned : {3} in {4}ms",
				sFeature, sVersion, lValue, bResult, elapsed_time));

			// Return the result of our user query
			return bResult;
		}

		// Returns the vendor string of a feature
		[return: MarshalAs(UnmanagedType.U1)]
		public bool GetVendorString(Guid guid, string sVersion, out string strValue)
		{
			// fail if not initialized
			if (!m_bInitialized)
			{
				// A failed call gives a null vendor string.
				strValue = null;
				return false;
			}

			// Time the call so we can 
			// use Log() to output the result.
			DateTime start = DateTime.Now;
			TimeSpan t1 = start.TimeOfDay;
			// Acquire the vendor string
			bool bResult = m_pManager.GetVendorString(guid, sVersion, out strValue);
			DateTime end = DateTime.Now;
			TimeSpan t2 = end.TimeOfDay - t1;
			elapsed_time = t2.TotalMilliseconds;

			// Log the results of our vendor string retrieval
			Log(String.Format("::GetVendorString({0}, {1}, *{2}*) returned : {3} in {4}ms",
				guid.ToString(), sVersion, strValue, bResult, elapsed_time));

			// Return the result of our agent query
			return bResult;
		}

		// Returns the vendor string of a feature
		[return: MarshalAs(UnmanagedType.U1)]
		public bool GetVendorString(string sFeature, string sVersion, out string strValue)
		{
			// fail if not initialized
			if (!m_bInitialized)
			{
				strValue = null;
				return false;
			}

			// Time the call so we can 
			// use Log() to output the result.
			DateTime start = DateTime.Now;
			TimeSpan t1 = start.TimeOfDay;
			// Acquire the vendor for the feature
			bool bResult = m_pManager.GetVendorString(sFeature, sVersion, out strValue);
			DateTime end = DateTime.Now;
			TimeSpan t2 = end.TimeOfDay - t1;
			elapsed_time = t2.TotalMilliseconds;

			// Log the results of our vendor string retrieval
			Log(String.Format("::GetVendorString({0}, {1}, *{2}*) returned : {3} in {4}ms",
				sFeature, sVersion, strValue, bResult, elapsed_time));

			// Return the result of our agent query
			return bResult;
		}

		// Returns specific user customizable information
		[return: MarshalAs(UnmanagedType.U1)]
		public bool GetUserInfo(Guid guid, string sVersion, out string sUSerInfo)
		{
			// fail if not initialized
			if (!m_bInitialized)
			{
				// A failed call gives null user info.
				sUSerInfo = null;
				return false;
			}

			// Time the call so we can 
			// use Log() to output the result.
			DateTime start = DateTime.Now;
			TimeSpan t1 = start.TimeOfDay;
			// Acquire the user info for this feature
			bool bResult = m_pManager.GetUserInfo(guid, sVersion, out sUSerInfo);
			DateTime end = DateTime.Now;
			TimeSpan t2 = end.TimeOfDay - t1;
			elapsed_time = t2.TotalMilliseconds;

			// Log the results of our user info retrieval
			Log(String.Format("::GetUserInfo({0}, {1}, *{2}*) returned : {3} in {4}ms",
				guid.ToString(), sVersion, sUSerInfo, bResult, elapsed_time));

			// Return the result of our user query
			return bResult;
		}

		// Returns specific user customizable information
		[return: MarshalAs(UnmanagedType.U1)]
		public bool GetUserInfo(string sFeature, string sVersion, out string sUSerInfo)
		{
			// fail if not initialized
			if (!m_bInitialized)
			{
				sUSerInfo = null;
				return false;
			}

			// Time the call so we can 
			// use Log() to output the result.
			DateTime start = DateTime.Now;
			TimeSpan t1 = start.TimeOfDay;
			// Acquire user info for the feature
			bool bResult = m_pManager.GetUserInfo(sFeature, sVersion, out sUSerInfo);
			DateTime end = DateTime.Now;
			TimeSpan t2 = end.TimeOfDay - t1;
			elapsed_time = t2.TotalMilliseconds;

			// Log the results of our user info retrieval
			Log(String.Format("::GetUserInfo({0}, {1}, *{2}*) returned : {3} in {4}ms",
				sFeature, sVersion, sUSerInfo, bResult, elapsed_time));

			// Return the result of our user query
			return bResult;
		}

		// Gets the licenses left of feature
		[return: MarshalAs(UnmanagedType.U1)]
		public bool GetLicensesLeft(Guid guid, out int lLicenses)
		{
			// fail if not initialized
			if (!m_bInitialized)
			{
				// On failure lLicenses is 0, which looks the same as "no licenses left". Check the
				// return value.
				lLicenses = 0;
				return false;
			}

			// Time the call so we can 
			// use Log() to output the result.
			DateTime start = DateTime.Now;
			TimeSpan t1 = start.TimeOfDay;
			// Acquire the count of how many users are left
			bool bResult = m_pManager.GetLicensesLeft(guid, out lLicenses);
			DateTime end = DateTime.Now;
			TimeSpan t2 = end.TimeOfDay - t1;
			elapsed_time = t2.TotalMilliseconds;

			// Log the results of our licenses left query
			Log(String.Format("::GetLicensesLeft({0}, *{1}*) returned : {2} in {3}ms",
				guid.ToString(), lLicenses, bResult, elapsed_time));

			// Return the result of our query for how many users are left
			return bResult;
		}

		// Gets the licenses left of feature
		[return: MarshalAs(UnmanagedType.U1)]
		public bool GetLicensesLeft(string sFeature, out int lLicenses)
		{
			// fail if not initialized
			if (!m_bInitialized)
			{
				lLicenses = 0;
				return false;
			}

			// Time the call so we can 
			// use Log() to output the result.
			DateTime start = DateTime.Now;
			TimeSpan t1 = start.TimeOfDay;
			// Acquire the count of how many users are left
			bool bResult = m_pManager.GetLicensesLeft(sFeature, out lLicenses);
			DateTime end = DateTime.Now;
			TimeSpan t2 = end.TimeOfDay - t1;
			elapsed_time = t2.TotalMilliseconds;

			// Log the results of our licenses left query
			Log(String.Format("::GetLicensesLeft({0}, *{1}*) returned : {2} in {3}ms",
				sFeature, lLicenses, bResult, elapsed_time));

			// Return the result of our query for how many users are left
			return bResult;
		}

		// Returns the last licensing error in string form
		[return: MarshalAs(UnmanagedType.U1)]
		public bool GetLastErrorString(out string sError)
		{
			// fail if not initialized
			if (!m_bInitialized)
			{
				// Retrieving the last error is neither timed nor logged, so looking up an error
				// after a failed call adds no log line of its own.
				sError = null;
				return false;
			}

			// Acquire the last error string
			return m_pManager.GetLastErrorString(out sError);
		}

		// Returns the last licensing error in integer form
		[return: MarshalAs(UnmanagedType.U1)]
		public bool GetLastError(out int iValue)
		{
			// fail if not initialized
			if (!m_bInitialized)
			{
				// On failure iValue is 0. Only trust it when the method returns true.
				iValue = 0;
				return false;
			}

			// Acquire the last error
			return m_pManager.GetLastError(out iValue);
		}

		// Get a "," separated string of MAC addresses
		// for all network interface cards in this host.
		[return: MarshalAs(UnmanagedType.U1)]
		public bool GetAllMacs(out string allMacs)
		{
			// fail if not initialized
			if (!m_bInitialized)
			{
				// A failed call gives null rather than an empty list of MAC addresses.
				allMacs = null;
				return false;
			}

			// Time the call so we can 
			// use Log() to output the result.
			DateTime start = DateTime.Now;
			// Reading the host identifiers is timed the same way as the licensing calls.
			TimeSpan t1 = start.TimeOfDay;
			// Acquire a "," separated string of MAC addresses
			bool bResult = m_pManager.GetAllMacs(out allMacs);
			DateTime end = DateTime.Now;
			TimeSpan t2 = end.TimeOfDay - t1;
			elapsed_time = t2.TotalMilliseconds;

			// Log the results of our license user query
			Log(String.Format("::GetAllMacs({0}, returned : {1} in {2}ms",
				allMacs, bResult, elapsed_time));

			// Return the result of our query
			return bResult;
		}

		// Get a the serial number of the device
		// this host's OS is installed upon.
		[return: MarshalAs(UnmanagedType.U1)]
		public bool GetDiskSerial(out string diskSerial)
		{
			// fail if not initialized
			if (!m_bInitialized)
			{
				// A failed call gives a null disk serial.
				diskSerial = null;
				return false;
			}

			// Time the call so we can 
			// use Log() to output the result.
			DateTime start = DateTime.Now;
			TimeSpan t1 = start.TimeOfDay;
			// Acquire the hard disk serial number of the device
			bool bResult = m_pManager.GetDiskSerial(out diskSerial);
			DateTime end = DateTime.Now;
			TimeSpan t2 = end.TimeOfDay - t1;
			elapsed_time = t2.TotalMilliseconds;

			// Log the results of our license user query
			Log(String.Format("::GetDiskSerial({0}, returned : {1} in {2}ms",
				diskSerial, bResult, elapsed_time));

			// Return the result of our query
			return bResult;
		}

		// Register the device in order to acquire a host ID
		[return: MarshalAs(UnmanagedType.U1)]
		public bool RegisterCompositeHostID()
		{
			// fail if not initialized
			if (!m_bInitialized)
				return false;

			// Time the call so we can 
			// use Log() to output the result.
			DateTime start = DateTime.Now;
			// The registration call is timed the same way as the other calls, and its result is
			// logged.
			TimeSpan t1 = start.TimeOfDay;
			// Attempt to register the device
			bool bResult = m_pManager.RegisterCompositeHostID();
			DateTime end = DateTime.Now;
			TimeSpan t2 = end.TimeOfDay - t1;
			elapsed_time = t2.TotalMilliseconds;

			// Log the results of our query
			Log(String.Format("::RegisterCompositeHostID(returned : {0} in {1}ms",
				bResult, elapsed_time));

			// Return the result of our query
			return bResult;
		}

		// Get the host string based upon network and locking settings used
		// to lock generated license files to a given device.
		[return: MarshalAs(UnmanagedType.U1)]
		public bool GetCompositeHostID(out string compositeHostID)
		{
			// fail if not initialized
			if (!m_bInitialized)
			{
				// A failed call gives a null composite host ID.
				compositeHostID = null;
				return false;
			}

			// Time the call so we can 
			// use Log() to output the result.
			DateTime start = DateTime.Now;
			// The composite host ID, along with the vendor host ID below, is written to the log in
			// full when logging is enabled.
			TimeSpan t1 = start.TimeOfDay;
			// Acquire the composite hostID, which could contain MAC address,
			// disk drive serial #, User login stuff, environment variables, 
			// and of course registered unique hostID's
			bool bResult = m_pManager.GetCompositeHostID(out compositeHostID);
			DateTime end = DateTime.Now;
			TimeSpan t2 = end.TimeOfDay - t1;
			elapsed_time = t2.TotalMilliseconds;

			// Log the results of our license user query
			Log(String.Format("::GetCompositeHostID({0}) returned : {1} in {2}ms",
				compositeHostID, bResult, elapsed_time));

			// Return the result of our hostID query
			return bResult;
		}

		// Get the host string based upon network and locking settings used
		// to lock generated license files to a given device.
		[return: MarshalAs(UnmanagedType.U1)]
		public bool GetVendorHostID(out string vendorHostID)
		{
			// fail if not initialized
			if (!m_bInitialized)
			{
				// A failed call gives a null vendor host ID.
				vendorHostID = null;
				return false;
			}

			// Time the call so we can 
			// use Log() to output the result.
			DateTime start = DateTime.Now;
			TimeSpan t1 = start.TimeOfDay;
			// Acquire the "registered" hostID, which could not be for this device
			bool bResult = m_pManager.GetVendorHostID(out vendorHostID);
			DateTime end = DateTime.Now;
			TimeSpan t2 = end.TimeOfDay - t1;
			elapsed_time = t2.TotalMilliseconds;

			// Log the results of our license user query
			Log(String.Format("::GetVendorHostID({0}) returned : {1} in {2}ms",
				vendorHostID, bResult, elapsed_time));

			// Return the result of our hostID query
			return bResult;
		}

		///////////////////////////////////////////////////////////////////////////
		// Private System methods

		// Announces a server reconnect event
		protected void AnnounceReconnection()
		{
			// The reconnect is logged even when nobody has subscribed to
			// OnLicenseServerReconnected.
			Log("::AnnounceReconnection");
			// The delegate is copied to a local first so that a subscriber removed on another
			// thread between the null check and the call cannot make the invocation hit null.
			ServerReconnectedHandler tmpOnReconnected = OnLicenseServerReconnected;
			// Subscribers run on whatever thread the backend raises OnReconnected from.
			if (tmpOnReconnected != null)
				tmpOnReconnected();
		}

		// Disposes of unmanaged resources (override if adding unmanaged resources to a derived object)
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			// Dispose only unmanaged resources if we are being disposed via the Finalizer
			if (disposing)
			{
				// Disposing only clears the flag. After that, every public call returns false
				// until Init() is called again, and because the flag is now false, Init() will
				// call the backend's Init again.
				m_bInitialized = false;
			}
		}

		// Free up the memory used by the object (automatically called by the system)
		public void Dispose()
		{
			// Default implementation is to dispose both managed and unmanaged resources
			Dispose(true);
			// Prevent finalization code from executing because we are doing cleanup
			GC.SuppressFinalize(this);
		}

		// Duration of the last timed licensing call in milliseconds
		private static double elapsed_time;

		// The operating instance of the license management system
		private IManager m_pManager;

		// Flag signifying whether our license management system has been initialized
		private bool m_bInitialized;

		// The debug filename
		private string m_dbgFile;
	}
}
