/*
 * Tests for sending mail and for general utilities. MailTests runs Mail.Send against a one-session
 * SMTP server on loopback and checks the lines it recorded. UtilsTests checks password complexity
 * codes, byte-pair unpacking, the tick timer, and GetUrlData decoding pages that Http.ServeOnce
 * serves in a chosen charset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using QA_MailNET;
using QA_UtilsNET;
using Xunit;

namespace Tests
{
	public class MailTests
	{
		[Fact]
		public void SendDeliversOneMessageBySmtp()
		{
			string sFile = Path.Combine(Path.GetTempPath(), "report.txt");
			File.WriteAllText(sFile, "attached");
			TcpListener aListener = new TcpListener(IPAddress.Loopback, 2525);
			// The listener starts before Send so that the connection is accepted.
			aListener.Start();
			List<string> aLines = new List<string>();
			// A plain SMTP server for one session; the port is the one in App.config.
			Task aServer = Task.Run(() => {
				using (TcpClient aClient = aListener.AcceptTcpClient())
				using (StreamReader r = new StreamReader(aClient.GetStream()))
				using (StreamWriter w = new StreamWriter(aClient.GetStream()) { AutoFlush = true, NewLine = "\r\n" }) {
					w.WriteLine("220 localhost");
					bool bData = false;
					// Every line up to QUIT is recorded, including the message body.
					for (string s = r.ReadLine(); s != null && !s.StartsWith("QUIT"); s = r.ReadLine()) {
						aLines.Add(s);
						// Lines after DATA are message content and get no reply until the "." that
						// ends them.
						if (bData && s != ".") {
							continue;
						}
						bData = s.StartsWith("DATA");
						// DATA gets 354. Every other command, and the ending ".", gets 250.
						w.WriteLine(bData ? "354 go on" : "250 ok");
					}
					w.WriteLine("221 bye");
				}
			});
			try {
				// The recipient list ends in ";", and only two RCPT commands are expected, so the
				// empty entry is skipped.
				new Mail().Send("127.0.0.1", "", "", "Hi", "<p>text</p>", "a@x.org", "A", "b@x.org;c@x.org;", "koi8-r", sFile, true);
				// The time limit makes a stalled session fail the test instead of hanging it.
				Assert.True(aServer.Wait(10000));
			} finally {
				// Stop the listener even on failure so the fixed port is free for the next run.
				aListener.Stop();
			}
			Assert.Equal(new[] { "RCPT TO:<b@x.org>", "RCPT TO:<c@x.org>" }, aLines.Where(s => s.StartsWith("RCPT")));
			Assert.Contains("Subject: Hi", aLines);
			Assert.Contains(aLines, s => s.Contains("text/html") && s.Contains("charset=koi8-r"));
			Assert.Contains(aLines, s => s.Contains("report.txt"));
		}

		[Fact]
		public void EmptyHostThrows()
		{
			Exception e = Assert.ThrowsAny<Exception>(() => new Mail().Send("", "", "", "s", "b", "a@x.org", "", "b@x.org", "utf-8", "", false));
			Assert.Equal("Host parameter is not defined", e.Message);
		}
	}

	public class UtilsTests
	{
		[Fact]
		public void CheckPasswordComplexityCodes()
		{
			Utils aUtils = new Utils();
			// 0 means accepted, 1 too short, 2 contains the user name or part of it ("nistrator"
			// lies within "Administrator1"), 3 for "password1".
			Assert.Equal(0, aUtils.CheckPasswordComplexity("admin", "Passw0rd!"));
			Assert.Equal(1, aUtils.CheckPasswordComplexity("admin", "Pa0!"));
			Assert.Equal(2, aUtils.CheckPasswordComplexity("admin", "Xadmin12!"));
			Assert.Equal(2, aUtils.CheckPasswordComplexity("Administrator1", "nistrator"));
			Assert.Equal(3, aUtils.CheckPasswordComplexity("admin", "password1"));
		}

		[Fact]
		public void MultibyteToUnicodeUnpacksBytePairs()
		{
			byte[] aBytes = Encoding.GetEncoding("windows-1251").GetBytes("Привет");
			// Each pair of windows-1251 bytes is read as one UTF-16 char, so the six bytes become
			// three chars. The method must recover the bytes and decode them with the named code
			// page.
			Assert.Equal("Привет", new Utils().MultibyteToUnicode(Encoding.Unicode.GetString(aBytes), "windows-1251"));
		}

		[Fact]
		public void TimerCountsTicksBetweenStartAndStop()
		{
			Utils aUtils = new Utils();
			aUtils.StartTimer();
			Thread.Sleep(50);
			aUtils.StopTimer();
			// 50 ms is 500,000 ticks; the 5-second upper bound allows for a slow machine.
			Assert.InRange(aUtils.GetTickCount(), 50 * TimeSpan.TicksPerMillisecond, 5 * TimeSpan.TicksPerSecond);
		}

		[Fact]
		public void GetUrlDataDecodesByTheResponseCharset()
		{
			Assert.Equal("Привет", new Utils().GetUrlData(Http.ServeOnce("Привет", "windows-1251")));
			// With an empty charset the body is sent as UTF-8, and GetUrlData must still decode it
			// correctly.
			Assert.Equal("Привет", new Utils().GetUrlData(Http.ServeOnce("Привет", "")));
		}
	}
}
