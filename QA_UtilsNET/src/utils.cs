/*
 * Exposes a COM-visible helper object for late-bound callers, offering an HTTP fetch, a code-page
 * text conversion, a start/stop tick timer and a password rule check. Timer calls share the start
 * and stop fields.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace QA_UtilsNET
{
	[System.Runtime.InteropServices.ProgId("QA_Utils.Utils")]
	[System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
	[System.Runtime.InteropServices.Guid("C567DE0D-DA44-4C4E-BC86-C6E94B1C1DEC")]
	public class Utils : _Utils
	{
		private long start = DateTime.UtcNow.Ticks;
		private long stop = DateTime.UtcNow.Ticks;
		
		public string MultibyteToUnicode(string input, string codepage)
		{
			// Reinterprets the UTF-16 little-endian bytes of the input as text in the named code
			// page.
			byte[] unicodeBytes = Encoding.Unicode.GetBytes(input);
			return Encoding.GetEncoding(codepage).GetString(unicodeBytes);
		}
		
		public string GetUrlData(string url)
		{
			WebRequest req = WebRequest.Create(url);
			// Sends the current user's default credentials with the request.
			req.Credentials = CredentialCache.DefaultCredentials;
			
			// The cast to HttpWebResponse assumes an HTTP or HTTPS URL.
			using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
			{
				Stream rs = resp.GetResponseStream();
				// A response that names no charset is read as UTF-8.
				StreamReader sr = new StreamReader(rs, String.IsNullOrEmpty(resp.CharacterSet) ? Encoding.UTF8 : Encoding.GetEncoding(resp.CharacterSet));
				string ret = sr.ReadToEnd();
				
				sr.Close();
				rs.Close();
				
				return ret;
			}
		}
		
		private long GetTicks()
		{
			return DateTime.UtcNow.Ticks;
		}
		
		public void StartTimer()
		{
			start = GetTicks();
		}
		
		public void StopTimer()
		{
			stop = GetTicks();
		}
		
		public long GetTickCount()
		{
			// Ticks are 100-nanosecond units. Both fields are set when the object is built, so the
			// result is near zero until the timer is used.
			return stop - start;
		}
		
		public int CheckPasswordComplexity(string login, string password)
		{
			// Checks run in order and the first failure decides the code. For example, login "bob"
			// and password "abcdef12" passes the length and containment checks, but has only two
			// classes, so the result is 3.
			if ( password.Length < 7 ) {
				return 1;
			}
			else if ( password.Contains(login) || login.Contains(password) ) {
				return 2;
			}
			else if ( CountCharClasses(password) < 3 ) {
				return 3;
			}
			
			return 0;
		}
		
		private int CountCharClasses(string password)
		{
			int ret = 0;
			// Each class counts at most once; symbols outside this set count for nothing.
			string[] patterns = new string[]{"[0-9]", "[a-z]", "[A-Z]", "[~!@#$%^&*_+]"};
			foreach( string sPattern in patterns ) {
				if ( Regex.IsMatch(password, sPattern) ) {
					ret++;
				}
			}
			return ret;
		}
		
	}
	
    [System.Runtime.InteropServices.Guid("C61A5483-3A95-41AE-8477-DAE790512897")]
    [System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIDispatch)]
	public interface _Utils
	{
		/// <summary>
		/// Fixed DispIds keep member numbering stable for IDispatch callers.
		/// </summary>
		[System.Runtime.InteropServices.DispId(1)]
		string GetUrlData(string url);
		[System.Runtime.InteropServices.DispId(2)]
		string MultibyteToUnicode(string input, string codepage);
		[System.Runtime.InteropServices.DispId(3)]
		void StartTimer();
		[System.Runtime.InteropServices.DispId(4)]
		void StopTimer();
		[System.Runtime.InteropServices.DispId(5)]
		long GetTickCount();
		[System.Runtime.InteropServices.DispId(6)]
		int CheckPasswordComplexity(string login, string password);
	}
}
