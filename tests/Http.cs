using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

// Tests share static state, registry keys and the console, so none run in parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	internal static class Http
	{
		// Answers one request on 127.0.0.1 with sBody in sCharset, the charset its Content-Type
		// names (UTF-8 when that is empty); returns the URL.
		public static string ServeOnce(string sBody, string sCharset)
		{
			TcpListener aFree = new TcpListener(IPAddress.Loopback, 0);
			aFree.Start();
			string sUrl = "http://127.0.0.1:" + ((IPEndPoint)aFree.LocalEndpoint).Port + "/";
			aFree.Stop();
			HttpListener aListener = new HttpListener();
			aListener.Prefixes.Add(sUrl);
			aListener.Start();
			aListener.BeginGetContext(ar => {
				HttpListenerResponse aResponse = aListener.EndGetContext(ar).Response;
				byte[] aBody = Encoding.GetEncoding(sCharset == "" ? "utf-8" : sCharset).GetBytes(sBody);
				aResponse.ContentType = "text/html; charset=" + sCharset;
				aResponse.ContentLength64 = aBody.Length;
				aResponse.KeepAlive = false;
				aResponse.OutputStream.Write(aBody, 0, aBody.Length);
				aResponse.Close();
				aListener.Stop();
			}, null);
			return sUrl;
		}
	}
}
