/*
 * Holds one dictionary entry as a keyword, a numeric ID and a text value, all fixed at
 * construction. Key gives the lowercased keyword, which cDict uses to match entries, while KeyWord
 * keeps the original casing.
 */
using System;

namespace garvaFen
{
    public class cDictItem
    {
        private string m_sKeyWord;
        public string Key
        {
            get
            {
                // Lowercased on every read, so a null keyword makes this getter throw.
                return m_sKeyWord.ToLower();
            }
        }
        public string KeyWord
        {
            get
            {
                return m_sKeyWord;
            }
        }

        private int m_nID;
        public int ID
        {
            get
            {
                return m_nID;
            }
        }

        private string m_sVEText;
        public string Value
        {
            get
            {
                return m_sVEText;
            }
        }

        public cDictItem(string sKeyWord, int contentID, string sVEText)
        {
            this.m_sKeyWord = sKeyWord;
            this.m_nID = contentID;
            this.m_sVEText = sVEText;
        }
    }
}
