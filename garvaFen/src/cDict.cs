/*
 * Keeps a case-insensitive table of cDictItem entries keyed by the lowercased keyword, on top of
 * DictionaryBase. Lookups go through the string indexer, which can ask an askedNotExistsKeword
 * handler to supply a missing item and caches any item it accepts. A failed lookup fires
 * errorOccured and then raises VB error 58, so the indexer throws. The getID, getValue and
 * getOnScreen helpers wrap the indexer, swallow that error and return 0 or an empty string.
 * getOnScreen also lets an askedOnScreenValue handler rewrite the text it returns.
 */
using System;
using System.Collections;
using Microsoft.VisualBasic;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace garvaFen
{
    public class cDict : DictionaryBase
    {
        /// <summary>
        /// Reports errors as keyword, error number as text, source and message; the numbers used
        /// here are "57" for a duplicate add and "58" for a missing keyword.
        /// </summary>
        public delegate void errorOccuredEventHandler(string sKeyWord, string nNumber, string sSource, string sDescription);
        private errorOccuredEventHandler errorOccuredEvent;
        public event errorOccuredEventHandler errorOccured
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { errorOccuredEvent += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { errorOccuredEvent -= value; }
        }

        /// <summary>
        /// The handler receives the stored value by ref and may replace the text that getOnScreen
        /// returns.
        /// </summary>
        public delegate void askedOnScreenValueEventHandler(string sKeyWord, ref string sValue);
        private askedOnScreenValueEventHandler askedOnScreenValueEvent;
        public event askedOnScreenValueEventHandler askedOnScreenValue
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { askedOnScreenValueEvent += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { askedOnScreenValueEvent -= value; }
        }

        /// <summary>
        /// The handler may set aDictItem to supply an item for an unknown keyword; leaving it null
        /// means the keyword stays unknown.
        /// </summary>
        public delegate void askedNotExistsKewordEventHandler(string sKeyWord, ref cDictItem aDictItem);
        private askedNotExistsKewordEventHandler askedNotExistsKewordEvent;

        public event askedNotExistsKewordEventHandler askedNotExistsKeword
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { askedNotExistsKewordEvent += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { askedNotExistsKewordEvent -= value; }
        }

        private bool m_bAutoAddition;

        public cDict()
        {
            m_bAutoAddition = false;
        }

        // AutoAddition property
        public bool AutoAddition
        {
            get { return m_bAutoAddition; }
            set { m_bAutoAddition = value; }
        }

        // Indexer to return a cDictItem (encapsulation of a Dictionary Value)
        public cDictItem this[string sKeyWord]
        {
            get
            {
                // Stays null unless the store or the askedNotExistsKeword handler supplies an
                // item.
                cDictItem aDictItem = null;

                // If not exists and should call AskedNotExistsKeyword
                if ((!Dictionary.Contains(sKeyWord.ToLower()) & askedNotExistsKewordEvent != null))
                {
                    // Ask VE text
                    askedNotExistsKewordEvent(sKeyWord, ref aDictItem);

                }

                // If it exists in the internal cDict
                if (Dictionary.Contains(sKeyWord.ToLower()))
                {
                    // The stored entry is used even when the handler also returned an item.
                    aDictItem = (cDictItem)Dictionary[sKeyWord.ToLower()];
                }
                else if ((aDictItem != null))
                {
                    // Check input parameter
                    if (sKeyWord.ToLower().Equals(aDictItem.Key))
                    {
                        Add(ref aDictItem);
                    }
                    else
                    {
                        aDictItem = null;
                    }
                }

                if (aDictItem == null)
                {
                    // Subscribers are notified before the raise, because Err.Raise throws and
                    // nothing after it runs.
                    if (errorOccuredEvent != null)
                    {
                        errorOccuredEvent(sKeyWord, "58", "LibDictionary", "'" + sKeyWord + "' keyword not found");
                    }
                    Information.Err().Raise(58, "LibDictionary", "'" + sKeyWord + "' keyword not found", null, null);
                }

                return aDictItem;
            }
        }

        // Add an item to the dictionary list
        public void Add(ref cDictItem aDictItem)
        {
            // Contains lowercases the keyword, so "Name" and "NAME" count as the same entry.
            if (!Contains(aDictItem.KeyWord))
            {
                Dictionary.Add(aDictItem.KeyWord.ToLower(), aDictItem);
            }
            else
            {
                // A duplicate is not stored and no error is raised; the first item stays and only
                // errorOccured reports "57".
                if (errorOccuredEvent != null)
                {
                    errorOccuredEvent(aDictItem.KeyWord.ToLower(), "57", "LibDictionary", "'" + aDictItem.KeyWord + "' keyword already been added");
                }
            }
        }

        // Add an item to the dictionary list
        public void Add(string sKeyWord, int nID, string sValue)
        {
            cDictItem aDictItem = new cDictItem(sKeyWord, nID, sValue);
            Add(ref aDictItem);
        }

        // Remove an item from the dictionary list
        public void Remove(string sKeyWord)
        {
            Dictionary.Remove(sKeyWord.ToLower());
        }

        // Check if an item exists
        public bool Contains(string sKeyWord)
        {
            return Dictionary.Contains(sKeyWord.ToLower());
        }

        // Search an item by ID
        public cDictItem getItemByID(int nId)
        {
            // Each key comes from the store, so the indexer finds it without calling the
            // missing-keyword handler. The first item with a matching ID is returned, and the
            // order of the underlying hash table decides which one wins when IDs repeat.
            foreach (string key in Dictionary.Keys)
            {
                cDictItem aDictItem = this[key];
                if (aDictItem.ID == nId)
                {
                    return aDictItem;
                }
            }
            // Null means no item carries this ID.
            return null;
        }

        // Get an ID of cDictItem by the keyword
        public long getID(string sKeyWord)
        {
            // Zero is returned for an unknown keyword, so it cannot be told apart from an item
            // whose ID is 0.
            long lResult = 0;
            try
            {
                lResult = this[sKeyWord].ID;
            }
            catch (System.Exception)
            {
                lResult = 0;
                // Clearing Err stops the caught error 58 from staying in the VB error state.
                Information.Err().Clear();
            }
            return lResult;
        }

        // Get a value of cDictItem by the keyword
        public string getValue(string sKeyWord)
        {
            // An unknown keyword yields an empty string, not an exception.
            string sResult = "";
            try
            {
                sResult = this[sKeyWord].Value;
            }
            catch (System.Exception)
            {
                Information.Err().Clear();
            }
            return sResult;
        }

        // Get On-Screen text by the keyword
        public string getOnScreen(string sKeyWord)
        {
            string sResult = "";
            try
            {
                sResult = this[sKeyWord].Value;
                // The item's stored casing of the keyword goes to the handler instead of the
                // caller's casing. This second lookup hits the cache if the first one added the
                // item.
                sKeyWord = this[sKeyWord].KeyWord;

                // When the lookup fails, control jumps to the catch, so the handler is not called
                // and "" is returned.
                if ((askedOnScreenValueEvent != null))
                {
                    askedOnScreenValueEvent(sKeyWord, ref sResult);
                }

            }
            catch (System.Exception)
            {
                Information.Err().Clear();
            }
            return sResult;
        }
    }

}
