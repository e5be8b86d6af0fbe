/*
 * Defines a licensing manager contract and an implementation that forwards license requests to a
 * native library through a raw wrapper pointer. IManager declares the operations, each returning a
 * bool success flag with any result in an out parameter, and gives subclasses a reconnection event
 * plus the standard Dispose pattern. FlexManager copies each feature name and version into a
 * null-terminated ANSI buffer, calls the matching native export with the wrapper pointer m_pAPI,
 * and then frees the buffer. Guid overloads first map the Guid to a 30-character feature name, and
 * string overloads that receive GUID-formatted text are sent through the same mapping. Cleanup
 * releases the native wrapper once, from either Dispose or the finalizer.
 */
using System;
using System.Runtime.InteropServices;

internal abstract class IManager : IDisposable
{
	public virtual event ReconnectionHandler OnReconnected;
	public abstract bool Init();
	public abstract bool AcquireLicense(Guid guid,string sVersion);
	public abstract bool AcquireLicense(string sFeature,string sVersion);
	
	public abstract bool FreeLicense(Guid guid);
	public abstract bool FreeLicense(string sFeature);
	
	public abstract bool SetLicenseLocation(string sLocation);
	public abstract bool GetAPIVersion(out string sVersion);
	public abstract bool GetDaysLeft(Guid guid,string sVersion,out int lDaysLeft);
	public abstract bool GetDaysLeft(string sFeature,string sVersion,out int lDaysLeft);
	public abstract bool HasDaysLeft(Guid guid,string sVersion,out bool bDaysLeft);
	public abstract bool HasDaysLeft(string sFeature,string sVersion,out bool bDaysLeft);
	public abstract bool WillExpire(Guid guid,string sVersion,out bool bWillExpire);
	public abstract bool WillExpire(string sFeature,string sVersion,out bool bWillExpire);
	public abstract bool GetUsersOfFeature(Guid guid,out string sUsers);
	public abstract bool GetUsersOfFeature(string sFeature,out string sUsers);
	public abstract bool GetMeteredValue(Guid guid,string sVersion,out int lValue);
	public abstract bool GetMeteredValue(string sFeature,string sVersion,out int lValue);
	public abstract bool GetVendorString(Guid guid,string sVersion,out string strValue);
	public abstract bool GetVendorString(string sFeature,string sVersion,out string strValue);
	public abstract bool GetUserInfo(Guid guid,string sVersion,out string UserInfo);
	public abstract bool GetUserInfo(string sFeature,string sVersion,out string UserInfo);
	public abstract bool GetLicensesLeft(Guid guid,out int iNum);
	public abstract bool GetLicensesLeft(string sFeature,out int iNum);
	
	public abstract bool GetLastErrorString(out string sError);
	public abstract bool GetLastError(out int iValue);
	public abstract bool GetAllMacs(out string allMacs);
	public abstract bool GetDiskSerial(out string diskSerial);
	
	public abstract bool RegisterCompositeHostID();
	public abstract bool GetCompositeHostID(out string compositeHostID);
	public abstract bool GetVendorHostID(out string vendorHostID);
	public abstract bool RequirePhysicalNIC();
	
	protected virtual void RaiseReconnectionEvent()
	{
		// Copying the delegate to a local first means a handler removed by another thread between
		// the null check and the call cannot turn the call into a NullReferenceException.
		ReconnectionHandler OnReconnectedTemp = OnReconnected;
		
        if (OnReconnectedTemp != null)
        {
            OnReconnectedTemp();
        }
	}
	
	/// <summary>
	/// Empty in the base; overrides do their releasing and then call this.
	/// </summary>
	protected virtual void Dispose(bool bDisposing)
	{
	}

	public void Dispose()
	{
		Dispose(true);
		// Cleanup has already run through Dispose(true), so the finalizer is skipped.
		GC.SuppressFinalize(this);
	}
}

internal partial class FlexManager : IManager, IDisposable
{
	// Subscribers are kept in the base event, the one that RaiseReconnectionEvent reads.
	public override event ReconnectionHandler OnReconnected
	{
		add { base.OnReconnected += value; }
		remove { base.OnReconnected -= value; }
	}

	/// <summary>
	/// Imports that name no CallingConvention use the platform default, and a bool return is
	/// marshalled by default as a 4-byte Win32 BOOL.
	/// </summary>
	[DllImport("Adrsrc.dll", CharSet=CharSet.Ansi)]
	unsafe extern static FlexWrapper * create();
	
	[DllImport("Adrsrc.dll")]
	unsafe extern static void deleteitem(void* ptr);

	[DllImport("Adrsrc.dll")]
	unsafe extern static void destroy(FlexWrapper* pWrapper);

	[DllImport("Adrsrc.dll")]
	unsafe extern static bool Acquire(FlexWrapper* pWrapper, sbyte *pFeature, sbyte *pVersion);

	[DllImport("Adrsrc.dll")]
	unsafe extern static void Free(FlexWrapper* pWrapper, sbyte *pFeature);

	[DllImport("Adrsrc.dll")]
	unsafe extern static bool setLicenseLocation( FlexWrapper* pWrapper, sbyte* location );
	
	[DllImport("Adrsrc.dll")]
	unsafe extern static sbyte* getAPIVersion( FlexWrapper* pWrapper );
	
	[DllImport("Adrsrc.dll")]
	unsafe extern static FeatureData* getDaysLeft( FlexWrapper* pWrapper, sbyte* pFeature);

	[DllImport("Adrsrc.dll")]
	unsafe extern static FeatureData* hasDaysLeft( FlexWrapper* pWrapper, sbyte* pFeature);
        
	[DllImport("Adrsrc.dll")]
	unsafe extern static FeatureData* willExpire( FlexWrapper* pWrapper, sbyte* pFeature);

	[DllImport("Adrsrc.dll")]
	unsafe extern static FeatureData* getUsersOfFeature(FlexWrapper* pWrapper, sbyte* pFeature);
	
	[DllImport("Adrsrc.dll")]
	unsafe extern static FeatureData* getMeteredValue( FlexWrapper* pWrapper, sbyte* pFeature,sbyte* pVersion);
	
	[DllImport("Adrsrc.dll")]
	unsafe extern static FeatureData* getVendorString( FlexWrapper* pWrapper, sbyte* pFeature, sbyte* pVersion);

	[DllImport("Adrsrc.dll")]
	unsafe extern static FeatureData* getUserInfo( FlexWrapper* pWrapper, sbyte* pFeature, sbyte* pVersion);
	
	[DllImport("Adrsrc.dll")]
	unsafe extern static int getLicensesLeft( FlexWrapper* pWrapper, sbyte *pFeature);
	
	[DllImport("Adrsrc.dll")]
	unsafe extern static sbyte* getLastErrorString(FlexWrapper* pWrapper);
	
	[DllImport("Adrsrc.dll")]
	unsafe extern static int getLastError(FlexWrapper* pWrapper);
	
	[DllImport("Adrsrc.dll",EntryPoint="getAllMACs",CallingConvention=CallingConvention.Cdecl)]
    unsafe extern static sbyte* getAllMacs( FlexWrapper* pWrapper );
	
	[DllImport("Adrsrc.dll",EntryPoint="getDiskSerial",CallingConvention=CallingConvention.Cdecl)]
    unsafe extern static sbyte* getDiskSerial( FlexWrapper* pWrapper );
    
	[DllImport("Adrsrc.dll",EntryPoint="registerCompositeHostID",CallingConvention=CallingConvention.Cdecl)]
    unsafe extern static bool registerCompositeHostID( FlexWrapper* pWrapper );
	
	[DllImport("Adrsrc.dll",EntryPoint="getCompositeHostID",CallingConvention=CallingConvention.Cdecl)]
    unsafe extern static sbyte* getCompositeHostID( FlexWrapper* pWrapper );
    
	[DllImport("Adrsrc.dll",EntryPoint="getVendorHostID",CallingConvention=CallingConvention.Cdecl)]
    unsafe extern static sbyte* getVendorHostID( FlexWrapper* pWrapper );
    
	[DllImport("Adrsrc.dll",EntryPoint="requirePhysicalNIC",CallingConvention=CallingConvention.Cdecl)]
    unsafe extern static bool requirePhysicalNIC( FlexWrapper* pWrapper );
   	
	/// <summary>
	/// Native wrapper handle, passed unchecked to every native call; Cleanup sets it back to null.
	/// </summary>
	unsafe FlexWrapper* m_pAPI;
	
	public unsafe FlexManager()
	{
		// The constructor creates no native wrapper, so m_pAPI stays null here.
		m_pAPI = null;
	}
	
	public override bool AcquireLicense(Guid guid, string sVersion)
	{
		return AcquireLicense(GuidToFeatureName(guid),sVersion);
	}
	
	public override unsafe bool AcquireLicense(string sFeature, string sVersion)
	{
        // Text in the 8-4-4-4-12 GUID layout is parsed into a Guid; any other name comes back as
        // Guid.Empty and is used as given.
        Guid guid = FeatureNameToGuid(sFeature);

        if (guid != Guid.Empty)
        {
            // The 30-character name fails the 36-character test in FeatureNameToGuid, so this
            // recursive call goes straight to the native path.
            return AcquireLicense(GuidToFeatureName(guid), sVersion);
        }

		bool success = true;

		// Both buffers come from the unmanaged heap and are copies of the strings, so they must be
		// freed with FreeHGlobal once the native call returns.
		IntPtr pFeaturePtr = Marshal.StringToHGlobalAnsi(sFeature);
		sbyte* pFeature = (sbyte*)pFeaturePtr.ToPointer();
	
		IntPtr pVersionPtr = Marshal.StringToHGlobalAnsi(sVersion);
		sbyte* pVersion = (sbyte*)pVersionPtr.ToPointer();
		
		// Because success starts as true, the result is exactly what Acquire returns.
		success = (Acquire(m_pAPI, pFeature, pVersion)) && success;
	
		Marshal.FreeHGlobal((IntPtr)pFeature);
		Marshal.FreeHGlobal((IntPtr)pVersion);
		
		return success;
	}
		
	public override bool FreeLicense(Guid guid)
	{
		return FreeLicense(GuidToFeatureName(guid));
	}
	
	public override unsafe bool FreeLicense(string sFeature)
	{
        Guid guid = FeatureNameToGuid(sFeature);

        if (guid != Guid.Empty)
        {
            return FreeLicense(GuidToFeatureName(guid));
        }

        IntPtr pFeaturePtr = Marshal.StringToHGlobalAnsi(sFeature);
        sbyte* pFeature = (sbyte*)pFeaturePtr.ToPointer();
	
		// The native Free returns nothing, so this overload reports true whatever happened on the
		// native side.
		Free(m_pAPI, pFeature);
		
		Marshal.FreeHGlobal((IntPtr)pFeature);
		return true;
	}
	
	public override unsafe bool SetLicenseLocation(string sLocation)
	{
		bool success = true;

		IntPtr pLocationPtr = Marshal.StringToHGlobalAnsi(sLocation);
		sbyte* pLocation = (sbyte*)pLocationPtr.ToPointer();

		// As in AcquireLicense, the result equals the native return value.
		success = (setLicenseLocation(m_pAPI, pLocation)) && success;

		Marshal.FreeHGlobal(pLocationPtr);
		return success;
	}
		
	public override unsafe bool GetAPIVersion(out string sVersion)
	{
		// new string(sbyte*) copies bytes up to the first zero byte into a managed string; the
		// method always returns true.
		sVersion = new string(getAPIVersion(m_pAPI));
		return true;
	}

	public override bool GetDaysLeft(Guid guid,string sVersion, out int lDaysLeft)
	{	
		// Each Guid overload converts once with GuidToFeatureName and delegates to the string
		// overload of the same name.
		return GetDaysLeft(GuidToFeatureName(guid),sVersion,out lDaysLeft);
	}
	
	public override bool HasDaysLeft(Guid guid,string sVersion,out bool bDaysLeft)
	{
		return HasDaysLeft(GuidToFeatureName(guid),sVersion,out bDaysLeft);
	}
	
	public override bool WillExpire(Guid guid,string sVersion,out bool bWillExpire)
	{
		return WillExpire(GuidToFeatureName(guid),sVersion,out bWillExpire);
	}
	
	public override bool GetUsersOfFeature(Guid guid,out string sUsers)
	{
		return GetUsersOfFeature(GuidToFeatureName(guid),out sUsers);
	}
	
	public override bool GetMeteredValue(Guid guid,string sVersion,out int lValue)
	{
		return GetMeteredValue(GuidToFeatureName(guid),sVersion,out lValue);
	}

	public override bool GetVendorString(Guid guid,string sVersion,out string strValue)
	{
		return GetVendorString(GuidToFeatureName(guid),sVersion,out strValue);
	}
	
	public override bool GetUserInfo(Guid guid,string sVersion,out string UserInfo)
	{
		return GetUserInfo(GuidToFeatureName(guid),sVersion,out UserInfo);
	}
	
	public override bool GetLicensesLeft(Guid guid,out int iNum)
	{
		return GetLicensesLeft(GuidToFeatureName(guid),out iNum);
	}

	public override unsafe bool GetLastErrorString(out string sError)
	{
		sError = new string(getLastErrorString(m_pAPI));
		return true;
	}
		
	public override unsafe bool GetLastError(out int iValue)
	{
		// Reads the native error code; like GetLastErrorString, it returns true regardless of the
		// value.
		iValue = getLastError(m_pAPI);
		return true;
	}
	public override unsafe bool RegisterCompositeHostID()
	{
		return registerCompositeHostID(m_pAPI);
	}
	
	public override unsafe bool GetCompositeHostID(out string compositeHostID)
	{
		compositeHostID = new string(getCompositeHostID(m_pAPI));
		return true;
	}
	
	public override unsafe bool RequirePhysicalNIC()
	{
		return requirePhysicalNIC(m_pAPI);
	}
	
	protected unsafe void Cleanup()
	{
		// A local copy is checked and released, then the field is cleared.
		FlexWrapper* pAPI = m_pAPI;
	
  		if( pAPI != null )
  		{
			// The wrapper is first destroyed and then its memory is released with deleteitem, in
			// that order, on the same pointer.
			destroy( pAPI );
  			deleteitem( pAPI );
  		}
	
		// Clearing the field makes a second call do nothing, so Dispose followed by the finalizer,
		// or a double Dispose, cannot release the wrapper twice.
		m_pAPI = null;
	}
	
	~FlexManager()
	{
		// The finalizer calls Cleanup directly rather than Dispose(false); it only runs when
		// Dispose was not called, because Dispose suppresses finalization.
		Cleanup();
	}
	
	string GuidToFeatureName( Guid guid )
	{
		// Guid.ToString gives 36 lowercase characters in the form
		// 00112233-4455-6677-8899-aabbccddeeff.
		string feature = guid.ToString();
		feature = feature.Replace("-", "");
        // Without the dashes the text has 32 hex digits; skipping the first two keeps 30, so the
        // example becomes 112233445566778899aabbccddeeff.
        return feature.Substring(2, 30);
	}

    Guid FeatureNameToGuid(string feature)
    {
        Guid guid = Guid.Empty;
        bool bIsValidName = true;

        // Only 36-character input can match the dashed GUID form, and it must have five groups of
        // 8, 4, 4, 4 and 12 characters.
        if (feature.Length == guid.ToString().Length)
        {
            string[] a_part = feature.Split(new char[] { '-' });

            string[] a_guid = guid.ToString().Split(new char[] { '-' });

            if (a_guid.Length == a_part.Length)
            {
                for (int i = 0; i < a_part.Length; ++i)
                {
                    // Every group must match the length of the template's group at the same
                    // position.
                    bIsValidName &= a_part[i].Length == a_guid[i].Length;
                }

                if (bIsValidName)
                {
                    // The Guid constructor still throws FormatException when a group with the
                    // right length holds non-hex characters such as zzzzzzzz.
                    guid = new Guid(feature);
                }
            }
        }

        return guid;
    }
	
	/// <summary>
	/// This attribute opts the method into handling corrupted-state exceptions such as access
	/// violations, which can come out of native cleanup.
	/// </summary>
	[System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
	protected override void Dispose(bool bDisposing)
	{
		// Both branches do the same work: Cleanup runs, and base.Dispose runs in finally even if
		// Cleanup throws.
		if (bDisposing)
		{
			try 
			{ 
				Cleanup();
			} 
			finally 
			{ 
				base.Dispose(bDisposing);
			}
		}
		else
		{
			try 
			{ 
				Cleanup();
			} 
			finally 
			{ 
				base.Dispose(bDisposing);
			}
		}
	}
}
