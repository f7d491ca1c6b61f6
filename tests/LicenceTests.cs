/*
 * Tests for reading and checking a licence. Write puts licence.xml and activation.xml with filler
 * signatures into a temp folder, stores that folder in a registry value, and builds a Licence,
 * which finds the files through that value. Dispose removes the key after each test. Because the
 * signatures are filler, Check fails on the signature; the other tests cover XPath reads, expiry
 * dates, MAC lookup, activation and the text that gets signed.
 */
using System;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Microsoft.Win32;
using QA_LicenceNET;
using Xunit;

namespace Tests
{
	public class LicenceTests : IDisposable
	{
		private const string m_sKey = @"Software\Northwind Studio\Licences\licence.xml";
		/// <summary>
		/// The trailing "/" is needed because file names are appended to this folder by plain
		/// concatenation.
		/// </summary>
		private readonly string m_sFolder = Path.Combine(Path.GetTempPath(), "licence") + "/";

		// A licence and an activation file of our own, with signatures made up, and the registry
		// value that names their folder.
		private Licence Write(string sValidTill, string sHardwareProfile = "")
		{
			Directory.CreateDirectory(m_sFolder);
			File.WriteAllText(m_sFolder + "licence.xml", "<licence licence_id=\"L1\"><user_profile user_id=\"U7\"><name>Firm</name></user_profile>"
				+ sHardwareProfile + "<licence_detail><licence_valid_till>" + sValidTill + "</licence_valid_till><licence_item product_id=\"P3\">Pages</licence_item></licence_detail>"
				+ "<licence_signature>" + new string('a', 512) + "</licence_signature></licence>");
			File.WriteAllText(m_sFolder + "activation.xml", "<activation><activation_code>c0de</activation_code><activation_signature>"
				+ new string('b', 512) + "</activation_signature></activation>");
			Registry.LocalMachine.CreateSubKey(m_sKey).SetValue("path", m_sFolder);
			return new Licence();
		}

		public void Dispose()
		{
			// With false, a missing key does not throw, so it is harmless that a test has already
			// deleted it.
			Registry.LocalMachine.DeleteSubKeyTree(m_sKey, false);
		}

		[Fact]
		public void GetLicenceDataReadsByXPath()
		{
			Write("2030-01-31");
			LicenceChecker aChecker = new LicenceChecker();
			Assert.Equal("2030-01-31", aChecker.GetLicenceData("licence/licence_detail/licence_valid_till"));
			Assert.Equal("U7", aChecker.GetLicenceData("licence/user_profile/@user_id"));
			// A path that matches no node gives "".
			Assert.Equal("", aChecker.GetLicenceData("licence/none"));
		}

		[Fact]
		public void CheckWithoutTheRegistryKeyThrows()
		{
			// Dispose is called directly to delete the key before Check runs.
			Dispose();
			Assert.Equal("Cannot find licence path in Registry", Assert.ThrowsAny<Exception>(() => new LicenceChecker().Check()).Message);
		}

		[Fact]
		public void CheckRefusesAMadeUpSignature()
		{
			Write("2030-01-31");
			// Check reads the files and then rejects the filler signature.
			Assert.Equal("Digital signature in the licence file is not valid", Assert.ThrowsAny<Exception>(() => new LicenceChecker().Check()).Message);
		}

		[Fact]
		public void IsOverdueLicenceComparesWithToday()
		{
			// A past date is overdue and a future one is not; an unparsable date such as "soon"
			// also counts as not overdue.
			Assert.True(Write("2001-01-31").IsOverdueLicence());
			Assert.False(Write("2999-01-31").IsOverdueLicence());
			Assert.False(Write("soon").IsOverdueLicence());
		}

		// GetMac finds the adapter by its IPv4 address through iphlpapi's GetAdaptersInfo (here the
		// stand-in libiphlpapi.so); the activation code made up here does not match.
		[Fact]
		public void GetMacGivesTheHardwareAddressOfTheAdapterHoldingTheIP()
		{
			string sIP = "127.0.0.1";
			Licence aLicence = Write("2030-01-31");
			// For each IPv4 address, GetMac must return the same string as
			// PhysicalAddress.ToString, which is hex digits with no separators.
			foreach (NetworkInterface aInterface in NetworkInterface.GetAllNetworkInterfaces())
			{
				foreach (UnicastIPAddressInformation aAddress in aInterface.GetIPProperties().UnicastAddresses)
				{
					if (aAddress.Address.AddressFamily == AddressFamily.InterNetwork)
					{
						Assert.Equal(aInterface.GetPhysicalAddress().ToString(), aLicence.GetMac(aAddress.Address.ToString()));
						if (aInterface.NetworkInterfaceType != NetworkInterfaceType.Loopback)
						{
							sIP = aAddress.Address.ToString();
						}
					}
				}
			}
			// Activation fails because the activation code written by Write does not match this
			// licence and hardware profile.
			Assert.False(Write("2030-01-31", "<hardware_profile><IP_address>" + sIP + "</IP_address><CPU>2</CPU></hardware_profile>").IsLicenceActivated());
		}

		[Fact]
		public void TextForVerificationTakesTheKeyAttributesAndLeavesTheSignatureOut()
		{
			Licence aLicence = Write("2030-01-31");
			// The attributes and text are joined in document order (licence id, user id, name,
			// valid-till, product id, item text), and the signature is left out.
			Assert.Equal("L1U7Firm2030-01-31P3Pages", aLicence.licenceXml.GetTextForVerification());
			Assert.Equal("c0de", aLicence.activationXml.GetTextForVerification());
		}
	}
}
