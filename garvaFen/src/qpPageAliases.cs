/*
 * Keeps a case-insensitive table of page aliases and builds page URLs from them, where each alias
 * holds an ID, a fake URL, a real URL, a title and a parent ID. cAliases stores cAlias objects
 * under their lowercased key, and settleItems links each alias to the alias whose ID equals its
 * ParentID, adding it to that parent's Children. cMenuPath then copies the chain from the root
 * down to one chosen alias, so settleItems must run first for Parent links to exist. Static fields
 * on cAlias (default page, parameter name, 404 mode, site URL) are shared by every alias and are
 * overwritten by some constructors.
 */
using System;
namespace garvaFen
{
	public class cMenuPath : System.Collections.DictionaryBase
{
		private string m_sActiveAlias;
		
		
		
		
		/// <summary>
		/// If aPageAliases is null or lacks the name, the path stays empty and ActiveAlias is "".
		/// </summary>
		public cMenuPath (string ActiveAliasName, cAliases aPageAliases)
		{
			m_sActiveAlias = "";

			if (aPageAliases == null) {
				return;
			}
			if (aPageAliases.Contains(ActiveAliasName)) {
				m_sActiveAlias = ActiveAliasName;
				cAlias a = aPageAliases[ActiveAliasName];
				// Add recurses up Parent before storing, so for root, section, page the keys come
				// out as 0=root, 1=section, 2=page.
				this.Add(ref a);
			}
		}
		
		
		
		/// <summary>
		/// Index is the int key Add assigned; an unknown index yields null.
		/// </summary>
		public cAlias this[int Index] {
			get {
				return (cAlias) this.Dictionary[Index];
			}
		}
		
		
		
		
		public string ActiveAlias {
			get {
				return m_sActiveAlias;
			}
		}
		
		private void Add (ref cAlias aAlias, int nDeep = 0)
		{
			if (aAlias == null) {
				return;
			}
			
			int key;
			if (aAlias.Parent==null) {
				key = this.Dictionary.Count;
				this.Dictionary.Add(key, aAlias);
			} else {
				// A cyclic or very long Parent chain stops here instead of overflowing the stack,
				// and the ancestors beyond this depth are left out.
				if (nDeep < 1000) {//Protection of deep
					cAlias a = aAlias.Parent;
					this.Add(ref a, nDeep+1);
					// The key is read after the recursion so that ancestors get the lower numbers.
					key = this.Dictionary.Count;
					this.Dictionary.Add(key, aAlias);
				}
			}
		}
}
	
	
	
	
	
	
	
	public class cAliases : System.Collections.DictionaryBase
{
		private string m_sDefaultPageName = "Page.aspx";
		private string m_sParamName = "p_PageAlias";
		
		public cAliases ()
		{
		}
		
		
		
		public cAliases (string DefaultPageName)
		{
			m_sDefaultPageName = DefaultPageName;
			// This is static, so it changes the default page for aliases of every cAliases, not
			// only this one.
			cAlias.m_sDefaultPageName = m_sDefaultPageName;
		}
		
		
		
		public cAliases (string DefaultPageName, string DefaultParamName)
		{
			m_sDefaultPageName = DefaultPageName;
			m_sParamName = DefaultParamName;
			cAlias.m_sDefaultPageName = m_sDefaultPageName;
			cAlias.m_sParamName = m_sParamName;
		}
		
		
		public cAlias this[string key] {
			get {
				// Lowercasing makes lookups case-insensitive; a missing key returns null and a
				// null key throws.
				return (cAlias) this.Dictionary[key.ToLower()];
			}
		}
		
		
		
		public void Add (ref cAlias value)
		{
			// A second alias whose key differs only in case throws ArgumentException from the
			// underlying Hashtable.
			this.Dictionary.Add(value.Key.ToLower(), value);
		}
		
		
		//Create sample :x=cAliases.Add("product",3467,"product","Page.aspx?p_PageAlias=Products&f_Id="&PageDefPrd.ID&"&Id="&f_Id, "Products")
		public void Add (string sAlias, int nID, string sFakeURL, string sRealUrl, string sTitle, int nParentID, bool bUseFake = true, string sSiteUrl = "")
		{
			cAlias value = new cAlias(sAlias, nID, sFakeURL, sRealUrl, sTitle, nParentID, bUseFake, sSiteUrl);
			this.Add(ref value);
		}
		
		
		
		/// <summary>
		/// Linear scan in hashtable order, which returns the first alias with that ID or null.
		/// </summary>
		public cAlias getItemByID (int nId)
		{
			foreach (string key in this.Dictionary.Keys) {
				cAlias a = this[key];
				if (a.ID==nId) {
					return a;
				}
			}
			
			return null;
		}
		
		
		
		/// <summary>
		/// Returns false when the table is empty. Already settled items are skipped, so a repeat
		/// call links only new items. p and nCurParentID cache the last parent found, so the lookup
		/// is skipped when consecutive items share a ParentID.
		/// </summary>
		public bool settleItems ()
		{
			cAlias a;
			cAlias p = null;
			bool bRet = this.Dictionary.Count>0;
			int nCurParentID = -2;

			foreach (string sKey in this.Dictionary.Keys) {
				a = this[sKey];
				if (a.IsSettling) {//Item was settled
				} else if (a.ParentID==-1) {
					// ParentID -1 marks a root, which is settled with no parent.
					cAlias noParent = null;
					bRet &= a.setParent(ref noParent);
				} else if (a.ParentID==nCurParentID) {
					bRet &= a.setParent(ref p);
					a.Parent.Children.Add(ref a);
				} else {
					p = this.getItemByID(a.ParentID);
					
					if (p!=null) {
						nCurParentID = a.ParentID;
					} else {
						// -2 never equals a stored ParentID (-1 or above 0), so the next item
						// looks its parent up again.
						nCurParentID = -2;
					}
					// An unknown parent ID still settles the item with a null parent, so later
					// calls do not retry it.
					bRet &= a.setParent(ref p);
					if (a.Parent!=null) {
						a.Parent.Children.Add(ref a);
					}
				}
			}
			
			return bRet;
		}
		
		
		
		public bool Contains (string key)
		{
			return this.Dictionary.Contains(key.ToLower());
		}
		
		
		
		public void Remove (string key)
		{
			// A missing key gives null here, and the IsSettling check then throws
			// NullReferenceException.
			cAlias a = this[key];
			
			// Unsettles the item and empties its own Children; its children's Parent fields and
			// its parent's Children entry are left as they are.
			if (a.IsSettling) {
				cAlias noParent = null;
				a.setParent(ref noParent);
				a.Children.Clear();
			}
			
			a = null;
			this.Dictionary.Remove(key.ToLower());
		}
}
	
	
	
	
	
	
	
	
	
	
	public class cAlias
{
		private string m_sKey;
		private int m_nID;
		private string m_sTitle;
		private string m_sRealUrl;
		private string m_sFakeURL;
		
		private int m_nParentID = -1;
		private cAlias m_theParent = null;
		
		private bool m_bUseFake = true;
		private bool m_bIsSettling = false;

		
		private cAliases m_theChildren;
		
		
		//Default page name, set by the cAliases constructors that take one.
		internal static string m_sDefaultPageName = "Page.aspx";
		internal static string m_sParamName = "p_PageAlias";
		public static bool IsUsePage404 = false;
		public static string SiteUrl = "";

		
		
		public cAlias (string sAlias, int nID, string sFakeURL, string sRealUrl, string sTitle, int nParentID, bool bUseFake = true, string sSiteUrl = "")
		{
			m_sKey = sAlias.ToLower();
			m_nID = nID;
			m_sFakeURL = sFakeURL;
			m_sRealUrl = sRealUrl;
			m_sTitle = sTitle;
			m_bUseFake = bUseFake;
			
			m_nParentID = -1;
			// Parent IDs of zero or below are stored as -1, which marks a root.
			if (nParentID>0) {
				m_nParentID = nParentID;
			}
			// SiteUrl is static, so an alias constructed with a site URL sets it for all aliases;
			// one constructed without keeps the URL already set.
			if (!String.IsNullOrEmpty(sSiteUrl)) {
				SiteUrl = sSiteUrl;
			}
		}
		
		
		public bool UseFake {
			get {
				return m_bUseFake;
			}
		}
		
		
		
		public bool IsSettling {
			get {
				return m_bIsSettling;
			}
		}
		
		//For indexing
		public string Key {
			get {
				return m_sKey;
			}
		}
		
		
		public string AliasName {
			get {
				return this.Key;
			}
		}
		
		
		
		public int ID {
			get {
				return m_nID;
			}
		}
		
		
		
		public string FakeURL {
			get {
				return m_sFakeURL;
			}
		}
		
		
		
		public string RealURL {
			get {
				string sRealUrl = m_sRealUrl;
				// Example: "Page.aspx?f_Id=5" for alias "product" becomes
				// "Page.aspx?f_Id=5&amp;p_PageAlias=product".
				sRealUrl = sRealUrl.Replace("&amp;", "&");

				//If use system page alias always, add AliasName as parameter to RealUrl
				if (m_bUseFake) {
					//first check on page name
					if (sRealUrl.Length<2) {
						// An empty or one-character URL is replaced by the default page name.
						sRealUrl = m_sDefaultPageName;
					}
					
					// IndexOf below 1 treats the parameter as missing both when absent and when it
					// sits at position 0.
					if (sRealUrl.ToLower().IndexOf(m_sParamName.ToLower())<1) {
						if (sRealUrl.ToLower().IndexOf("?")>0) {
							sRealUrl += "&";
						} else {
							sRealUrl += "?";
						}


						sRealUrl += m_sParamName + "=" + this.AliasName;
					}
				}
				// Any "&amp;" is first collapsed to "&" so the final encode yields exactly one
				// "&amp;" per separator, never "&amp;amp;".
				sRealUrl = sRealUrl.Replace("&amp;", "&").Replace("&", "&amp;");
				
				return sRealUrl;
			}
		}
		
		
		
		public string Title {
			get {
				return m_sTitle;
			}
		}
		
		//Get url with fake url or real url
		public string getURL ()
		{
			string sUrl;

			// Without 404 mode this returns RealURL with no SiteUrl prefix, even for fake aliases.
			if (cAlias.IsUsePage404) {
				sUrl = this.getURL("");
			} else {
				sUrl = this.RealURL;
			}
			return sUrl;
		}
		
		//Get url with fake url or real url
		public string getURL (string sParams)
		{
			string sUrl;
			
			if (IsUsePage404 & m_bUseFake) {
				sUrl = this.FakeURL;
				// Parameters of one character or fewer after trimming are ignored. Example:
				// FakeURL "products", sParams "id=3", SiteUrl "/" gives "/products/?id=3".
				if (sParams.Trim().Length>1) {
					sUrl = sUrl + "/?" + sParams;
				}
			} else if (sParams.Trim().Length>1) {
				sUrl = this.RealURL;
				if (sUrl.ToLower().IndexOf("?")>0) {
					sUrl = sUrl + "&" + sParams;
				} else {
					sUrl = sUrl + "?" + sParams;
				}
			} else {
				sUrl = this.RealURL;
			}
			
			if (m_bUseFake) {
				sUrl = SiteUrl + sUrl;
			}
			
			//Convert spec char on back
			sUrl = sUrl.Replace("&amp;", "&");
			// Collapses doubled separators, such as when sParams itself starts with "?" or "&".
			sUrl = sUrl.Replace("??", "?").Replace("?&", "?");
			sUrl = sUrl.Replace("&", "&amp;");
			
			return sUrl;
		}
		
		
		
		public int ParentID {
			get {
				return m_nParentID;
			}
		}
		
		
		
		public string ParentAlias {
			get {
				string sParentAlias = "";
				if (this.Parent!=null) {
					sParentAlias = this.Parent.Key;
				}
				return sParentAlias;
			}
		}
		
		
		
		public cAlias Parent {
			get {
				return m_theParent;
			}
		}
		
		
		
		//Not Null
		public cAliases Children {
			get {
				// Created on first access, so callers never see null; the parameterless
				// constructor leaves the static defaults as they are.
				if (m_theChildren==null) {
					m_theChildren = new cAliases();
				}
				return m_theChildren;
			}
		}
		
		
		
		
		/// <summary>
		/// The first call sets the parent and marks the alias settled. After that only a null value
		/// succeeds, which unsettles it; a non-null value is refused with false.
		/// </summary>
		public bool setParent (ref cAlias Value)
		{
			bool bRet = false;
			if (!(this.IsSettling)) {
				m_theParent = Value;
				m_bIsSettling = true;
				bRet = true;
			} else if (Value==null) {
				m_theParent = Value;
				m_bIsSettling = false;
				bRet = true;
			}
			return bRet;
		}
}
}
