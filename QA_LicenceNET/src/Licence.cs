/*
 * Reads the licence folder from the local-machine registry, loads two signed XML documents from
 * it, and decides whether the licence may be used. CheckLicence runs four checks in a fixed order:
 * the licence file signature, the activation file signature, the activation match and the expiry
 * date. The first check that fails throws. The activation check rebuilds a string from the licence
 * file's IP address, the MAC of the local adapter holding that IP and the CPU field. It then
 * compares that string's lowercase MD5 hex to the stored activation code. The adapter lookup calls
 * GetAdaptersInfo through P/Invoke and walks the native linked lists in manually allocated
 * buffers.
 */
using System;
using System.Security.Cryptography;
using System.IO;
using System.Text;
using Microsoft.Win32;
using Interop.QA_Encryption;
using System.Runtime.InteropServices;

namespace QA_LicenceNET
{
    /// <summary>
    /// The buffer length is passed by reference: it goes in as the size of the buffer given and may
    /// come back as the size the call needs.
    /// </summary>
    internal class PInvoke
    {
        [DllImport("iphlpapi.dll", CharSet = CharSet.Ansi)]
        public static extern int GetAdaptersInfo(IntPtr pAdapterInfo, ref ulong pBufOutLen);
    }

    public class Licence
    {
        #region IPHLPAPI structures

        public const int MAX_ADAPTER_ADDRESS_LENGTH = 8;
        public const int MAX_ADAPTER_DESCRIPTION_LENGTH = 128;
        public const int MAX_ADAPTER_NAME_LENGTH = 256;

        /// <summary>
        /// Fixed 16-character inline string, so address text sits inside the struct rather than
        /// behind a pointer.
        /// </summary>
        public struct IP_ADDRESS_STRING
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
            public string Address;
        }

        /// <summary>
        /// One node of the native singly linked address list; a zero Next ends the inner loop in
        /// GetMac.
        /// </summary>
        public struct IP_ADDR_STRING
        {
            public IntPtr Next;
            public IP_ADDRESS_STRING IpAddress;
            public IP_ADDRESS_STRING IpMask;
            public int Context;
        }
        
        /// <summary>
        /// The field order and the SizeConst values set the marshalled size and the offsets read
        /// from native memory; GetMac sizes its first buffer from this layout, so changing any
        /// field changes both.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class IP_ADAPTER_INFO
        {
            public IntPtr Next;
            public int ComboIndex;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string AdapterName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 132)]
            public string AdapterDescription;
            public int AddressLength;
            /// <summary>
            /// Only the first AddressLength bytes are meaningful, and GetMac reads exactly that
            /// many.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MAX_ADAPTER_ADDRESS_LENGTH)]
            public Byte[] Address;
            public int Index;
            public int Type;
            public int DhcpEnabled;
            public IntPtr CurrentIpAddress;
            public IP_ADDR_STRING IpAddressList;
            public IP_ADDR_STRING GatewayList;
            public IP_ADDR_STRING DhcpServer;
            public int HaveWins;
            public IP_ADDR_STRING PrimaryWinsServer;
            public IP_ADDR_STRING SecondaryWinsServer;
            public int LeaseObtained;
            public int LeaseExpires;
        }

        #endregion




        /// <summary>
        /// Both documents are loaded once, in the constructor; later reads see the in-memory
        /// content unless LicenceDocument.Load is called again.
        /// </summary>
        public LicenceDocument licenceXml;
        public LicenceDocument activationXml;

        /// <summary>
        /// LicenceDocument joins this directly to a file name with no separator, so it must end
        /// with a path separator for the files to resolve.
        /// </summary>
        private string _path;

        public string path
        {
            get { return _path; }
        }

        private readonly string licenceFileName = "licence.xml";
        private readonly string activationFileName = "activation.xml";


        /// <summary>
        /// Creating the two documents loads and parses both files, so a missing or malformed file
        /// fails here, before any check runs.
        /// </summary>
        public Licence()
        {
            this._path = this.GetLicencePath();
            if (String.IsNullOrEmpty(this.path))
            {
                throw new Exception("Cannot find licence path in Registry");
            }
            this.licenceXml = new LicenceDocument(licenceFileName, this);
            this.activationXml = new LicenceDocument(activationFileName, this);
        }

        private string GetLicencePath()
        {
            string result = "";
            RegistryKey key = Registry.LocalMachine;
            // The key name is built from the licence file name; a missing key leaves the result
            // empty, which makes the constructor throw.
            RegistryKey subKey = key.OpenSubKey(@"Software\Northwind Studio\Licences\" + this.licenceFileName);
            if (subKey != null)
            {
                // Takes the first value under the key, whatever its name; a key with no values
                // makes the [0] index throw.
                result = subKey.GetValue(subKey.GetValueNames()[0]).ToString();                
            }            
            return result;
        }

        /// <summary>
        /// Hashes the UTF-8 bytes and returns 32 lowercase hex characters, the form compared with
        /// the activation code and passed as the signed message.
        /// </summary>
        public static string GetMD5(string input)
        {
            MD5 md5Hash = MD5.Create();
            byte[] hash = md5Hash.ComputeHash(Encoding.UTF8.GetBytes(input));
            return HexStringFromByteArray(hash);
        }

        /// <summary>
        /// Feeds the input to the COM MD5Class and returns its Hash property as is, with no hex
        /// conversion here.
        /// </summary>
        public static string GetMD5Old(string input)
        {
            MD5Class md5Hash = new MD5Class();          
            md5Hash.HashUpdate(input);
            return md5Hash.Hash;            
        }

        

        /// <summary>
        /// Writes two hex digits per byte, so {0x0A, 0xFF} gives "0aff"; an empty array gives "".
        /// </summary>
        public static string HexStringFromByteArray(byte[] input)
        {
            StringBuilder sb = new StringBuilder();

            for (int i = 0; i <= input.Length - 1; i++)
            {
                sb.Append(input[i].ToString("x2"));
            }

            return sb.ToString().ToLower();
        }

        /// <summary>
        /// Reads pairs of hex digits, so "0aff" gives {0x0A, 0xFF}; an odd length throws on the
        /// last value[i + 1], and a non-hex pair throws from Convert.ToByte.
        /// </summary>
        public static byte[] ByteArrayFromHexString(string value)
        {
            byte[] letters = new byte[value.Length / 2];
            int il = 0;
            for (int i = 0; i < value.Length; i = i + 2)
            {
                letters[il] = Convert.ToByte(value[i].ToString() + value[i + 1].ToString(), 16);
                il++;
            }
            return letters;
        }




        public string GetActivationCode()
        {
            return this.activationXml.GetNodeText("activation/activation_code");
        }

        /// <summary>
        /// The IP the licence was issued for; it selects the local adapter whose MAC enters the
        /// activation string.
        /// </summary>
        private string GetIP()
        {
            return this.licenceXml.GetNodeText("licence/hardware_profile/IP_address");
        }

        private string GetProcessorCount()
        {
            return this.licenceXml.GetNodeText("licence/hardware_profile/CPU");
        }


        private string GetLicenceValidTill()
        {
            return this.licenceXml.GetNodeText("licence/licence_detail/licence_valid_till");
        }

        /// <summary>
        /// Returns the uppercase hex MAC of the first adapter listing exactly this IP string, or ""
        /// if none matches or the call fails; whitespace or another notation in the licence IP
        /// prevents a match.
        /// </summary>
        public string GetMac(string IP)
        {
            string mac_src = string.Empty;

            int AI_Size = Marshal.SizeOf(typeof(IP_ADAPTER_INFO));
            IntPtr p_adapter_info = Marshal.AllocHGlobal(AI_Size);

            int IA_S_Size = Marshal.SizeOf(typeof(IP_ADDR_STRING));
            IntPtr p_ip_addr_string = Marshal.AllocHGlobal(IA_S_Size);

            // Starts with room for one adapter record; when more are present, the call reports the
            // size it needs.
            ulong out_buf_len = Convert.ToUInt64(AI_Size);

            int rc = PInvoke.GetAdaptersInfo(p_adapter_info, ref out_buf_len);

            // With return code 111, the call has written the needed size into out_buf_len, so the
            // buffer is grown to that size and the call repeated once. Any other nonzero code
            // skips the walk and leaves the result empty.
            if (rc == 111)
            {
                p_adapter_info = Marshal.ReAllocHGlobal(p_adapter_info, new IntPtr(Convert.ToInt64(out_buf_len)));
                rc = PInvoke.GetAdaptersInfo(p_adapter_info, ref out_buf_len);
            }

            if (rc == 0)
            {
                IntPtr current_index = p_adapter_info;
                do
                {
                    IP_ADAPTER_INFO ai = (IP_ADAPTER_INFO)Marshal.PtrToStructure(current_index, typeof(IP_ADAPTER_INFO));
                    
                    bool isPrev = false;
                    
                    // Copies the first address entry, which is held inline, into its own buffer,
                    // so the inner loop treats it like the later pointer-linked entries.
                    Marshal.StructureToPtr(ai.IpAddressList, p_ip_addr_string, true);
                    IntPtr ip_addr_str_index = p_ip_addr_string;
                    do
                    {
                        IP_ADDR_STRING tmp_address = (IP_ADDR_STRING)Marshal.PtrToStructure(ip_addr_str_index, typeof(IP_ADDR_STRING));
                        if (IP == tmp_address.IpAddress.Address)
                        {
                            isPrev = true;
                        }
                        ip_addr_str_index = tmp_address.Next;
                    }
                    while (ip_addr_str_index != IntPtr.Zero);

                    if (isPrev)
                    {
                        for (int i = 0; i <= ai.AddressLength - 1; i++)
                        {
                            // X2 gives two uppercase digits per byte, so bytes 00 1A 2B give
                            // "001A2B".
                            mac_src += string.Format("{0:X2}", ai.Address[i]);
                        }
                        mac_src = mac_src.ToUpper();
                        // Stops at the first adapter holding the IP, even if another adapter also
                        // lists it.
                        break;
                    }
                    current_index = ai.Next;
                }
                while (current_index != IntPtr.Zero);
            }

            // Both buffers are freed whether or not a match was found.
            Marshal.FreeHGlobal(p_adapter_info);
            Marshal.FreeHGlobal(p_ip_addr_string);
            
            return mac_src;

        }


        public string GetActivationString()
        {
            StringBuilder sb = new StringBuilder();
            string ip = this.GetIP();
            if (!String.IsNullOrEmpty(ip))
            {
                sb.Append(ip);
                string mac = this.GetMac(ip);
                if (!String.IsNullOrEmpty(mac))
                {
                    sb.Append(mac);
                    sb.Append(this.GetProcessorCount());
                }
            }
            return sb.ToString();
        }

        public bool IsLicenceActivated()
        {
            string activationString = this.GetActivationString();
            // An empty string never counts as activated; the comparison is case-sensitive, so the
            // stored code must be lowercase hex.
            return ((!String.IsNullOrEmpty(activationString)) && (Licence.GetMD5(activationString) == this.GetActivationCode()) );
        }

        /// <summary>
        /// A missing date arrives as "" and, like any text DateTime.Parse cannot read, counts as
        /// not overdue; a date equal to now counts as overdue.
        /// </summary>
        public bool IsOverdueLicence()
        {
            DateTime licenceValidTill;
            try
            {
                licenceValidTill = DateTime.Parse(this.GetLicenceValidTill());
            }
            catch (FormatException)
            {
                return false;
            }

            if (DateTime.Compare(licenceValidTill, DateTime.Now) > 0)
            {
                return false;
            }
            return true;
        }

        public bool IsLicenceFileValid()
        {
            return this.licenceXml.ValidateSignature();
        }

        public bool IsActivationFileValid()
        {
            return this.activationXml.ValidateSignature();
        }



        /// <summary>
        /// The activation and expiry data are read only after both signatures have been checked.
        /// </summary>
        public void CheckLicence()
        {
            if (!this.IsLicenceFileValid())
            {
                {
                    throw new Exception("Digital signature in the licence file is not valid");
                }
            }
            if (!this.IsActivationFileValid())
            {
                {
                    throw new Exception("Digital signature in the activation file is not valid");
                }
            }
            if (!this.IsLicenceActivated())
            {
                throw new Exception("Licence activation is not valid");
            }
            if (this.IsOverdueLicence())
            {
                throw new Exception("Licence is overdue. Request distributor for new licence.");
            }
        }

    }
}
