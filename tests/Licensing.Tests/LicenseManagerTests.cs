using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using Xunit;

namespace Licensing.Tests
{
	// Runs LicenseManager as a caller does, against the stand-in for Adrsrc.dll in stubs/Adrsrc.
	public class LicenseManagerTests
	{
		static readonly Guid guid = new Guid("0123456789abcdef0123456789abcdef");
		// The 30-character feature name that guid maps to
		const string guidFeature = "23456789abcdef0123456789abcdef";

		static LicenseManager Initialized()
		{
			LicenseManager manager = new LicenseManager();
			Assert.True(manager.Init());
			return manager;
		}

		[Fact]
		public void InitMakesTheManagerInitialized()
		{
			using (LicenseManager manager = new LicenseManager())
			{
				Assert.False(manager.IsInit());
				Assert.True(manager.Init());
				Assert.True(manager.IsInit());
				Assert.True(manager.Init());
			}
		}

		[Fact]
		public void CallsBeforeInitAndAfterDisposeReturnFalse()
		{
			LicenseManager manager = new LicenseManager();
			string sVersion;
			Assert.False(manager.GetAPIVersion(out sVersion));
			Assert.Null(sVersion);

			Assert.True(manager.Init());
			manager.Dispose();
			Assert.False(manager.IsInit());
			Assert.False(manager.SetLicenseLocation("/tmp"));

			// Dispose lets Init run again
			Assert.True(manager.Init());
			Assert.True(manager.GetAPIVersion(out sVersion));
			manager.Dispose();
		}

		[Fact]
		public void AcquireLicenseIsRefusedAndTheLastErrorNamesTheFeature()
		{
			using (LicenseManager manager = Initialized())
			{
				string sError;
				int iError;

				Assert.False(manager.AcquireLicense(guid, "1.0"));
				Assert.True(manager.GetLastErrorString(out sError));
				Assert.Contains(guidFeature, sError);
				Assert.True(manager.GetLastError(out iError));
				Assert.NotEqual(0, iError);

				Assert.False(manager.AcquireLicense("My Feature", "1.0"));
				manager.GetLastErrorString(out sError);
				Assert.Contains("My Feature", sError);

				// A name shaped like a GUID string is asked for as the feature name that GUID maps to
				Assert.False(manager.AcquireLicense(guid.ToString(), "1.0"));
				manager.GetLastErrorString(out sError);
				Assert.Contains(guidFeature, sError);
				Assert.DoesNotContain(guid.ToString(), sError);

				// A 36-character name in another layout is asked for as it is
				Assert.False(manager.AcquireLicense("0123456789abcdef0123456789abcdef-xyz", "1.0"));
				manager.GetLastErrorString(out sError);
				Assert.Contains("0123456789abcdef0123456789abcdef-xyz", sError);
			}
		}

		[Fact]
		public void FeatureQueriesAreRefused()
		{
			using (LicenseManager manager = Initialized())
			{
				int lDaysLeft;
				string sUserInfo;
				int lLicenses;
				string sError;

				Assert.False(manager.GetDaysLeft(guid, "1.0", out lDaysLeft));
				Assert.False(manager.GetUserInfo("My Feature", "1.0", out sUserInfo));
				Assert.Equal("", sUserInfo);
				Assert.False(manager.GetLicensesLeft("Other Feature", out lLicenses));
				manager.GetLastErrorString(out sError);
				Assert.Contains("Other Feature", sError);
			}
		}

		[Fact]
		public void SetLicenseLocationAndGetAPIVersion()
		{
			using (LicenseManager manager = Initialized())
			{
				string sVersion;
				Assert.True(manager.SetLicenseLocation("/tmp"));
				Assert.True(manager.GetAPIVersion(out sVersion));
				Assert.NotEmpty(sVersion);
			}
		}

		[Fact]
		public void GetAllMacsListsTheEthernetCards()
		{
			using (LicenseManager manager = Initialized())
			{
				string allMacs;
				Assert.True(manager.GetAllMacs(out allMacs));
				string[] macs = allMacs.Split(',');
				string[] ethernet = NetworkInterface.GetAllNetworkInterfaces()
					.Where(card => card.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
					.Select(card => card.GetPhysicalAddress().ToString())
					.Where(mac => mac.Length > 0).ToArray();
				Assert.NotEmpty(ethernet);
				foreach (string mac in ethernet)
					Assert.Contains(mac, macs);
			}
		}

		[Fact]
		public void RegisterCompositeHostIDMakesItTheVendorHostID()
		{
			using (LicenseManager manager = Initialized())
			{
				string vendorHostID;
				string compositeHostID;
				Assert.True(manager.GetVendorHostID(out vendorHostID));
				Assert.Equal("", vendorHostID);

				Assert.True(manager.RegisterCompositeHostID());
				Assert.True(manager.GetVendorHostID(out vendorHostID));
				Assert.True(manager.GetCompositeHostID(out compositeHostID));
				Assert.NotEmpty(compositeHostID);
				Assert.Equal(compositeHostID, vendorHostID);
			}
		}

		[Fact]
		public void ReconnectionRaisedByTheBackendReachesASubscriberOfTheBackend()
		{
			Type flexManager = typeof(LicenseManager).Assembly.GetType("FlexManager");
			using (IDisposable backend = (IDisposable)Activator.CreateInstance(flexManager))
			{
				bool heard = false;
				Action hear = () => heard = true;
				EventInfo onReconnected = flexManager.GetEvent("OnReconnected", BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.Instance);
				onReconnected.AddEventHandler(backend, Delegate.CreateDelegate(onReconnected.EventHandlerType, hear.Target, hear.Method));

				flexManager.GetMethod("RaiseReconnectionEvent", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(backend, null);
				Assert.True(heard);
			}
		}
	}
}
