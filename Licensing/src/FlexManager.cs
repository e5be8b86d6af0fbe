using System;
using System.Runtime.InteropServices;

internal partial class FlexManager
{
	/// <summary>
	/// One of the native feature queries. Those that take no version ignore pVersion.
	/// </summary>
	unsafe delegate FeatureData* FeatureQuery(FlexWrapper* pWrapper, sbyte* pFeature, sbyte* pVersion);

	/// <summary>
	/// Creates the native wrapper. A second call, after LicenseManager.Dispose, keeps the wrapper
	/// it already has, so none is leaked.
	/// </summary>
	public override unsafe bool Init()
	{
		if (m_pAPI == null)
		{
			m_pAPI = create();
		}
		return m_pAPI != null;
	}

	public override unsafe bool GetDaysLeft(string sFeature,string sVersion,out int lDaysLeft)
	{
		string sValue;
		return QueryFeature((pAPI, pFeature, pVersion) => getDaysLeft(pAPI, pFeature), sFeature, sVersion, out lDaysLeft, out sValue);
	}

	public override unsafe bool HasDaysLeft(string sFeature,string sVersion,out bool bDaysLeft)
	{
		int lValue;
		string sValue;
		bool success = QueryFeature((pAPI, pFeature, pVersion) => hasDaysLeft(pAPI, pFeature), sFeature, sVersion, out lValue, out sValue);
		bDaysLeft = lValue != 0;
		return success;
	}

	public override unsafe bool WillExpire(string sFeature,string sVersion,out bool bWillExpire)
	{
		int lValue;
		string sValue;
		bool success = QueryFeature((pAPI, pFeature, pVersion) => willExpire(pAPI, pFeature), sFeature, sVersion, out lValue, out sValue);
		bWillExpire = lValue != 0;
		return success;
	}

	public override unsafe bool GetUsersOfFeature(string sFeature,out string sUsers)
	{
		int lValue;
		return QueryFeature((pAPI, pFeature, pVersion) => getUsersOfFeature(pAPI, pFeature), sFeature, null, out lValue, out sUsers);
	}

	public override unsafe bool GetMeteredValue(string sFeature,string sVersion,out int lValue)
	{
		string sValue;
		return QueryFeature(getMeteredValue, sFeature, sVersion, out lValue, out sValue);
	}

	public override unsafe bool GetVendorString(string sFeature,string sVersion,out string strValue)
	{
		int lValue;
		return QueryFeature(getVendorString, sFeature, sVersion, out lValue, out strValue);
	}

	public override unsafe bool GetUserInfo(string sFeature,string sVersion,out string UserInfo)
	{
		int lValue;
		return QueryFeature(getUserInfo, sFeature, sVersion, out lValue, out UserInfo);
	}

	public override unsafe bool GetLicensesLeft(string sFeature,out int iNum)
	{
		IntPtr pFeaturePtr = Marshal.StringToHGlobalAnsi(sFeature);
		iNum = getLicensesLeft(m_pAPI, (sbyte*)pFeaturePtr.ToPointer());
		Marshal.FreeHGlobal(pFeaturePtr);
		// The native call reports a query that did not go through as a negative count.
		return iNum >= 0;
	}

	public override unsafe bool GetAllMacs(out string allMacs)
	{
		allMacs = new string(getAllMacs(m_pAPI));
		return true;
	}

	public override unsafe bool GetDiskSerial(out string diskSerial)
	{
		diskSerial = new string(getDiskSerial(m_pAPI));
		return true;
	}

	public override unsafe bool GetVendorHostID(out string vendorHostID)
	{
		vendorHostID = new string(getVendorHostID(m_pAPI));
		return true;
	}

	/// <summary>
	/// The strings are copied to unmanaged ANSI memory for the duration of the native call. What
	/// the query returned is read into the out parameters and then released with deleteitem.
	/// </summary>
	unsafe bool QueryFeature(FeatureQuery query, string sFeature, string sVersion, out int lValue, out string sValue)
	{
		IntPtr pFeaturePtr = Marshal.StringToHGlobalAnsi(sFeature);
		IntPtr pVersionPtr = Marshal.StringToHGlobalAnsi(sVersion);

		FeatureData* pData = query(m_pAPI, (sbyte*)pFeaturePtr.ToPointer(), (sbyte*)pVersionPtr.ToPointer());

		Marshal.FreeHGlobal(pFeaturePtr);
		Marshal.FreeHGlobal(pVersionPtr);

		bool success = pData->bSuccess;
		lValue = pData->lValue;
		sValue = new string(pData->sValue);
		deleteitem(pData);
		return success;
	}
}
