/*
 * Tests for the alias tree with its URLs and menu path, and for the case-insensitive keyword
 * dictionary. The alias tests share static settings on cAlias (IsUsePage404, SiteUrl) and the
 * default page and parameter name that a cAliases constructor sets, so each test that changes them
 * sets them back. Tree() builds a fresh linked tree for each alias test. The dictionary tests get
 * a new cDict per test, and its errorOccured handler records each error as "number keyword".
 */
using System.Collections.Generic;
using garvaFen;
using Xunit;

namespace Tests
{
	public class AliasTests
	{
		// home(1) > products(2) > phone(3); ext(4) has a parent that is not in the list.
		internal static cAliases Tree()
		{
			// Reset first because another test turns this static flag on, and every getURL call
			// reads it.
			cAlias.IsUsePage404 = false;
			cAliases aAliases = new cAliases();
			aAliases.Add("Home", 1, "home", "Default.aspx", "Home", 0);
			aAliases.Add("Products", 2, "products", "Page.aspx?id=2&amp;x=1", "Products", 1);
			aAliases.Add("Phone", 3, "phone", "", "Phone", 2);
			// Parent 9 is not in the list, so Parent stays null. The false argument keeps the
			// alias parameter out of RealURL, and the raw "&" comes back as "&amp;".
			aAliases.Add("Ext", 4, "ext", "http://x/y.aspx?a=1&b=2", "Ext", 9, false);
			aAliases.settleItems();
			return aAliases;
		}

		[Fact]
		public void SettleItemsLinksChildrenToTheirParentOnce()
		{
			cAliases aAliases = Tree();
			Assert.Null(aAliases["home"].Parent);
			// Lookups by alias ignore case.
			Assert.Same(aAliases["home"], aAliases["PRODUCTS"].Parent);
			Assert.Equal("products", aAliases["phone"].ParentAlias);
			Assert.Null(aAliases["ext"].Parent);
			// A second settle still returns true and adds no duplicate child. An empty collection
			// returns false.
			Assert.True(aAliases.settleItems());
			Assert.Single(aAliases["home"].Children);
			// Children is keyed by name ("Products"), not by alias.
			Assert.True(aAliases["home"].Children.Contains("Products"));
			Assert.False(new cAliases().settleItems());
		}

		[Fact]
		public void GetUrlGivesTheRealUrlOrTheFakeOneWithPage404()
		{
			cAliases aAliases = Tree();
			Assert.Equal("Page.aspx?id=2&amp;x=1&amp;p_PageAlias=products", aAliases["products"].getURL());
			Assert.Equal("Page.aspx?id=2&amp;x=1&amp;p_PageAlias=products&amp;s=1", aAliases["products"].getURL("s=1"));
			cAlias.IsUsePage404 = true;
			// With Page404 on, the URL is the alias itself, and extra parameters follow as
			// "alias/?s=1".
			Assert.Equal("products", aAliases["products"].getURL());
			Assert.Equal("products/?s=1", aAliases["products"].getURL("s=1"));
			// The alias built with false keeps its real URL even with Page404 on; the extra
			// parameter is appended with "&amp;".
			Assert.Equal("http://x/y.aspx?a=1&amp;b=2&amp;s=1", aAliases["ext"].getURL("s=1"));
			// An alias added without a site URL keeps the one set before.
			cAlias.SiteUrl = "http://site/";
			aAliases.Add("Site", 5, "site", "", "Site", 0);
			// The site URL is a prefix on every Page404 URL, including aliases added earlier.
			Assert.Equal("http://site/products", aAliases["products"].getURL());
			// Restore the statics so later tests see the plain real URLs.
			cAlias.SiteUrl = "";
			cAlias.IsUsePage404 = false;
		}

		[Fact]
		public void RealUrlAppendsTheAliasParameterOnce()
		{
			Assert.Equal("Page.aspx?p_PageAlias=phone", Tree()["phone"].RealURL);
			// A URL that already holds the alias parameter does not get a second one.
			Assert.Equal("Page.aspx?p_PageAlias=x&amp;a=1", new cAlias("y", 1, "y", "Page.aspx?p_PageAlias=x&a=1", "", 0).RealURL);
			Assert.Equal("a.aspx?b=1&amp;c=2", new cAlias("y", 1, "y", "a.aspx?b=1&c=2", "", 0, false).RealURL);
		}

		[Fact]
		public void NamesGivenToTheAliasesReachRealUrl()
		{
			new cAliases("Default.aspx");
			Assert.Equal("Default.aspx?p_PageAlias=x", new cAlias("x", 1, "x", "", "", 0).RealURL);
			new cAliases("Main.aspx", "alias");
			Assert.Equal("Main.aspx?alias=x", new cAlias("x", 1, "x", "", "", 0).RealURL);
			new cAliases("Page.aspx", "p_PageAlias");
		}

		[Fact]
		public void MenuPathListsRootToTheActiveAlias()
		{
			// ActiveAlias keeps the caller's spelling. The path runs from the root to phone: 3
			// items.
			cMenuPath aPath = new cMenuPath("PHONE", Tree());
			Assert.Equal("PHONE", aPath.ActiveAlias);
			Assert.Equal(3, aPath.Count);
			Assert.Equal("home", aPath[0].Key);
			Assert.Equal("products", aPath[1].Key);
			Assert.Equal("phone", aPath[2].Key);
			// An unknown alias or a null collection gives an empty path, and ActiveAlias is then
			// "".
			Assert.Empty(new cMenuPath("none", Tree()));
			Assert.Equal("", new cMenuPath("none", Tree()).ActiveAlias);
			Assert.Empty(new cMenuPath("home", null));
		}
	}

	public class DictTests
	{
		private readonly cDict m_aDict = new cDict();
		private readonly List<string> m_aErrors = new List<string>();

		public DictTests()
		{
			m_aDict.errorOccured += (sKeyWord, nNumber, sSource, sDescription) => m_aErrors.Add(nNumber + " " + sKeyWord);
			m_aDict.Add("Title", 5, "Hello");
		}

		[Fact]
		public void LookupsIgnoreCase()
		{
			string sAsked = null;
			// The handler sees the stored spelling "Title" and can change the value by ref. Only
			// getOnScreen returns the changed value.
			m_aDict.askedOnScreenValue += (string sKeyWord, ref string sValue) => { sAsked = sKeyWord; sValue += "!"; };
			Assert.Equal("Hello", m_aDict.getValue("TITLE"));
			Assert.Equal(5, m_aDict.getID("title"));
			Assert.Equal("Hello!", m_aDict.getOnScreen("TITLE"));
			Assert.Equal("Title", sAsked);
			Assert.Same(m_aDict["title"], m_aDict.getItemByID(5));
			Assert.Empty(m_aErrors);
		}

		[Fact]
		public void SecondAddRaises57AndKeepsTheFirst()
		{
			// A duplicate is found regardless of case and is reported in lower case. The first
			// item stays.
			m_aDict.Add("TITLE", 6, "Other");
			Assert.Equal(new[] { "57 title" }, m_aErrors);
			Assert.Equal("Hello", m_aDict.getValue("Title"));
		}

		[Fact]
		public void MissingKeywordRaises58()
		{
			// A missing keyword gives "" and ID 0, each raising error 58 with the caller's
			// spelling. The indexer throws instead.
			Assert.Equal("", m_aDict.getValue("None"));
			Assert.Equal(0, m_aDict.getID("None"));
			Assert.Equal(new[] { "58 None", "58 None" }, m_aErrors);
			Assert.ThrowsAny<System.Exception>(() => m_aDict["None"]);
		}

		[Fact]
		public void AskedNotExistsKewordSuppliesAnItemOnce()
		{
			int nAsked = 0;
			// The supplied item is stored, so the second lookup in another case does not ask
			// again.
			m_aDict.askedNotExistsKeword += (string sKeyWord, ref cDictItem aItem) => {
				nAsked++;
				aItem = new cDictItem(sKeyWord == "Wrong" ? "other" : sKeyWord, 9, "Auto");
			};
			Assert.Equal("Auto", m_aDict.getValue("Auto"));
			Assert.Equal("Auto", m_aDict.getValue("AUTO"));
			Assert.Equal(1, nAsked);
			// An item whose keyword differs from the one asked for is not used, and the lookup
			// fails with 58.
			Assert.Equal("", m_aDict.getValue("Wrong"));
			Assert.Equal(new[] { "58 Wrong" }, m_aErrors);
		}
	}
}
