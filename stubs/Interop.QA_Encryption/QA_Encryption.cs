// Stand-in for the maker's COM encryption library, as its interop assembly Interop.QA_Encryption
// shows it to QA_LicenceNET: only the members that QA_LicenceNET calls, working on .NET's own MD5
// and RSA. A signature is PKCS#1 v1.5 with SHA-1 over the message's UTF-8 bytes, in hex. Only a
// public key is loaded here, so nothing is signed.
using System;
using System.Security.Cryptography;
using System.Text;

namespace Interop.QA_Encryption
{
	public class MD5Class
	{
		private readonly StringBuilder m_sData = new StringBuilder();

		public void HashUpdate(string sData)
		{
			m_sData.Append(sData);
		}

		// The hex MD5 of the UTF-8 bytes of all that was given.
		public string Hash
		{
			get { return BitConverter.ToString(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(m_sData.ToString()))).Replace("-", "").ToLower(); }
		}
	}

	public class RSAClass
	{
		private RSAParameters m_aPublicKey;

		// sPublicKey is the hex of a DER SubjectPublicKeyInfo: SEQUENCE { SEQUENCE { algorithm },
		// BIT STRING { SEQUENCE { INTEGER modulus, INTEGER exponent } } }.
		public void LoadKeys(string sPublicKey, string sPrivateKey)
		{
			byte[] aKey = FromHex(sPublicKey);
			int i = 0;
			ReadLength(aKey, ref i);
			int nAlgorithm = ReadLength(aKey, ref i);
			i += nAlgorithm;
			ReadLength(aKey, ref i);
			i++; // the bit string's count of unused bits
			ReadLength(aKey, ref i);
			m_aPublicKey.Modulus = ReadInteger(aKey, ref i);
			m_aPublicKey.Exponent = ReadInteger(aKey, ref i);
		}

		public bool VerifyMessage(string sMessage, string sSignature)
		{
			using (RSACryptoServiceProvider aRsa = new RSACryptoServiceProvider()) {
				aRsa.ImportParameters(m_aPublicKey);
				return aRsa.VerifyData(Encoding.UTF8.GetBytes(sMessage), SHA1.Create(), FromHex(sSignature));
			}
		}

		// Passes the tag at i and reads the length after it; i is left at the contents.
		private static int ReadLength(byte[] aDer, ref int i)
		{
			i++;
			int nLength = aDer[i++];
			if (nLength > 0x80) {
				int nBytes = nLength & 0x7F;
				for (nLength = 0; nBytes > 0; nBytes--) {
					nLength = (nLength << 8) | aDer[i++];
				}
			}
			return nLength;
		}

		// An unsigned big-endian INTEGER, without its leading zero bytes.
		private static byte[] ReadInteger(byte[] aDer, ref int i)
		{
			int nLength = ReadLength(aDer, ref i);
			int nStart = i;
			i += nLength;
			while (nStart < i - 1 && aDer[nStart] == 0) {
				nStart++;
			}
			byte[] aValue = new byte[i - nStart];
			Array.Copy(aDer, nStart, aValue, 0, aValue.Length);
			return aValue;
		}

		private static byte[] FromHex(string sHex)
		{
			byte[] aBytes = new byte[sHex.Length / 2];
			for (int i = 0; i < aBytes.Length; i++) {
				aBytes[i] = Convert.ToByte(sHex.Substring(2 * i, 2), 16);
			}
			return aBytes;
		}
	}
}
