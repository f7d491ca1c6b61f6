/*
 * Checks each public method of Assembling by capturing what the engine writes to standard output.
 * Each controller's Assemble() prints its class name and its constructor arguments joined by ", ".
 * One expected line therefore pins which controller and which constructor a call chose, and with
 * what values.
 */
using System;
using System.IO;
using QA_Assembling_COM;
using Xunit;

namespace Tests
{
	public class AssemblingTests
	{
		private readonly Assembling m_aAssembling = new Assembling();

		// The line that the engine's stand-in writes for the controller that the call made.
		private static string Line(Action aCall)
		{
			// The writer is put back in finally so that a failing call does not leave later tests
			// writing into this StringWriter. Trim drops the newline that WriteLine adds.
			TextWriter aOut = Console.Out;
			StringWriter aLine = new StringWriter();
			Console.SetOut(aLine);
			try {
				aCall();
			} finally {
				Console.SetOut(aOut);
			}
			return aLine.ToString().Trim();
		}

		[Fact]
		public void PreviewModeComesFromReplaceFilterAndShowAll()
		{
			// The third and fourth arguments pick the mode: true and true give PreviewShowAll,
			// true and false give PreviewSupressFilter, and false and true give Live.
			Assert.Equal("AssembleFormatController(7, PreviewShowAll, cust)", Line(() => m_aAssembling.AssembleFormatForPreview("cust", 7, true, true)));
			Assert.Equal("AssembleFormatController(7, PreviewSupressFilter, cust)", Line(() => m_aAssembling.AssembleFormatForPreview("cust", 7, true, false)));
			Assert.Equal("AssembleFormatController(7, Live, cust)", Line(() => m_aAssembling.AssembleFormatForPreview("cust", 7, false, true)));
		}

		[Fact]
		public void NotificationTakesAFixedLocationOnlyWhenAsked()
		{
			// The five-argument constructor, the one that takes a location, is expected only when
			// the fourth argument is true; otherwise the four-argument one is used.
			Assert.Equal("AssembleFormatController(3, Notification, db, True, Live)", Line(() => m_aAssembling.AssembleFormatForNotification("db", 3, true, true, true)));
			Assert.Equal("AssembleFormatController(3, Notification, db, False, Staging)", Line(() => m_aAssembling.AssembleFormatForNotification("db", 3, false, true, false)));
			Assert.Equal("AssembleFormatController(3, Notification, db, True)", Line(() => m_aAssembling.AssembleFormatForNotification("db", 3, true, false, true)));
		}

		[Fact]
		public void EachAssemblyReachesItsController()
		{
			Assert.Equal("AssemblePageController(12, cust, True)", Line(() => m_aAssembling.AssemblePage("cust", 12, true)));
			// The selection text passes through whole, so its own comma shows with no space after
			// it.
			Assert.Equal("AssembleSelectedObjectsController(1,2, cust)", Line(() => m_aAssembling.AssembleSelectedObjects("cust", "1,2")));
			Assert.Equal("AssembleFormatController(5, ForEntireCss, cust)", Line(() => m_aAssembling.AssembleFormatForGlobalCss("cust", 5)));
			Assert.Equal("AssemblePageObjectsController(12, cust)", Line(() => m_aAssembling.AssemblePageObjects("cust", 12)));
			Assert.Equal("AssembleTemplateObjectsController(4, cust)", Line(() => m_aAssembling.AssembleTemplateObjects("cust", 4)));
			Assert.Equal("AssembleContentsController(2, /usr/bin/sqlmetal, cust)", Line(() => m_aAssembling.AssembleContents("cust", "/usr/bin/sqlmetal", 2)));
		}

		[Fact]
		public void GetUrlDataDecodesByTheResponseCharset()
		{
			Assert.Equal("Привет", m_aAssembling.GetUrlData(Http.ServeOnce("Привет", "windows-1251")));
			Assert.Equal("Привет", m_aAssembling.GetUrlData(Http.ServeOnce("Привет", "")));
		}
	}
}
