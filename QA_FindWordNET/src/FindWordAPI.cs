/*
 * Finds where a search word or phrase occurs as a whole word in a text, expanding words into their
 * inflected forms through a native morphology library. FindPositions decides, from the search mode
 * and whether the search text is a phrase, which words to look up. It may drop noise words, asks
 * GetWordForms for each word's forms, and has FindWordFormPositions record every whole-word hit in
 * one shared Hashtable keyed by position. GetWordForms loads the native DLL, opens the main
 * dictionary and queries every part of speech. It closes what it opened before reporting any error
 * as an ApplicationException.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace QA_FindWordNET
{
    /// <summary>
    /// Values are the numeric codes the native functions return, so each number must stay as it is.
    /// </summary>
    public enum ErrorCode
    {
        None = 0,
        ModuleInUse = 1,
        OOM = 2,
        HaveMainDict = 3,
        BadMainDict = 4,
        NoMainDict = 5,
        BadUserDict = 6,
        NotInDictInput = 7,
        NotInDictReplace = 8,
        NotRussianInput = 9,
        Uncorresponded = 10,
        DateExpired = 11,
        InvalidIPAddress = 12,
        InvalidHostID = 13,
        InvalidHostName = 14,
        wfecUnknown = 15
    }

    /// <summary>
    /// Short-backed so each value can be passed as the I2 part-of-speech argument of WFAllForms;
    /// GetWordForms loops over the numeric range from wfnoun to wfinterrogative, so the values must
    /// stay contiguous.
    /// </summary>
    public enum PartOfSpeech : short
    {
        wfnoun = 0,
        wfadject = 1,
        wfverb = 2,
        wfauxil = 3,
        wfprepos = 4,
        wfpronoun = 5,
        wfnumber = 6,
        wfabbr_with_period = 7,
        wfparticiple = 8,
        wfinterjection = 9,
        wfadverb = 10,
        wfparenthesis = 11,
        wfconjunction = 12,
        wfparticle = 13,
        wfinterrogative = 14
    }

    public class FindWordAPI
    {
        /// <summary>
        /// Cached contents of the noise file, filled on first use of NoiseWords.
        /// </summary>
        private static string[] noiseWords;
        private static string dllName = "InWF32ml.dll";
        /// <summary>
        /// Candidate locations of the native library, tried in this order by GetWordForms; the
        /// first one that loads is used.
        /// </summary>
        private static string dllPath = @"C:\windows\system32\" + dllName;
        private static string dllPath2 = @"C:\windows\sysWOW64\" + dllName;
        private static string dllPath3 = @"C:\inetpub\wwwroot\ixrivik\bin\" + dllName;
        
        /// <summary>
        /// Each entry point after WFInit takes the handle WFInit writes into wfId; GetWordForms
        /// calls them in the order init, open dictionary, query, close dictionary, terminate.
        /// </summary>
        [DllImport("InWF32ml.dll")]
        public static extern ErrorCode WFInit(ref int wfId);
        [DllImport("InWF32ml.dll")]
        public static extern ErrorCode WFOpenMdt(int wfId, [MarshalAs(UnmanagedType.LPStr)]string path);
        [DllImport("InWF32ml.dll")]
        public static extern ErrorCode WFOpenUdr(int wfId, [MarshalAs(UnmanagedType.LPStr)]string path);
        [DllImport("InWF32ml.dll")]
        public static extern ErrorCode WFTerminate(int wfId);
        [DllImport("InWF32ml.dll")]
        public static extern ErrorCode WFCloseMdt(int wfId);
        [DllImport("InWF32ml.dll")]
        public static extern ErrorCode WFCloseUdr(int wfId);
        [DllImport("InWF32ml.dll")]
        public static extern ErrorCode WFAllForms(int wfId
            , [MarshalAs(UnmanagedType.LPStr)] string inputWord
            , [MarshalAs(UnmanagedType.I2)] short partOfSpeech
            , [MarshalAs(UnmanagedType.LPArray), In, Out]byte[] outputWordForms
            , [MarshalAs(UnmanagedType.Bool)] bool doFullOutput);

        /// <summary>
        /// Loading the DLL from a full path first lets the DllImport declarations, which name only
        /// the file, bind to the module already in the process.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern IntPtr LoadLibrary(string dllFilename);

        public static string NoisePath
        {
            get { return @"C:\windows\system32\noise.rus"; }
        }

        public static string DictionaryPath
        {
            get { return @"C:\windows\system32\insv_ru.lex"; }
        }

        /// <summary>
        /// Read once, one noise word per line, and kept for the process; while the file is missing
        /// every access throws FileNotFoundException, because nothing is cached.
        /// </summary>
        public static string[] NoiseWords
        {
            get
            {
                if (noiseWords == null)
                {
                    if (!File.Exists(NoisePath))
                    {
                        throw new FileNotFoundException(string.Format("Noise file {0} is not found", NoisePath));
                    }
                    noiseWords = File.ReadAllLines(NoisePath);
                }
                return noiseWords;
            }
        }

        /// <summary>
        /// ASCII letters, digits and every character from code 192 up, which covers Cyrillic, count
        /// as word characters; everything else is a break. For example ' ', '-', '@' and '_' are
        /// breaks, while 'a', '7' and 'я' are not.
        /// </summary>
        public static bool IsBreak(char c)
        {
            int n = Convert.ToInt32(c);
            return n < 48 || (n >= 58 && n <= 64)
                || (n > 90 && n < 97) || (c > 122 && c < 192);
        }

        /// <summary>
        /// A hit counts only when the characters on both sides are breaks or the text ends there.
        /// In "кот котик", "кот" is kept at 0 but rejected at 4 because 'и' follows. The key is the
        /// start index as a string, and a position already present keeps the form stored first.
        /// </summary>
        public static void FindWordFormPositions(string text, string wordForm, Hashtable positions)
        {
            int n = 0;
            int i = 0;
            // IndexOf returns -1 once no further match exists, which ends the loop.
            while (i != -1)
            {
                i = text.IndexOf(wordForm, n);
                if(i >= 0)
                {
                    if (i == 0 || IsBreak(text[i - 1]))
                    {
                        if (i + wordForm.Length == text.Length || IsBreak(text[i + wordForm.Length]))
                        {
                            if(!positions.ContainsKey(i.ToString()))
                            {
                                positions.Add(i.ToString(), wordForm);
                            }
                        }
                    }
                    // Searching resumes one character past the hit, whether or not the hit was
                    // kept.
                    n = i + 1;                    
                }
            }
        }

        /// <summary>
        /// Returns pairs of position string and matched form for text. A phrase is split into words
        /// only in FreeText mode; otherwise it is searched as one string. ExactMatch looks up no
        /// forms, and ExactMatchForPhrases expands only a single word.
        /// </summary>
        public static Hashtable FindPositions(
              string text
            , string searchText
            , SearchMode mode
            , bool useFiltering)
        {
            Hashtable positions = new Hashtable();
            string[] words = new string[] { searchText };
            bool isPhrase = IsPhrase(searchText);
            if (isPhrase && mode == SearchMode.FreeText)
            {
                words = SplitSearchText(searchText);
            }
            if (useFiltering)
            {
                // Noise words are compared exactly, so a phrase can lose all its words and then
                // nothing is found; outside FreeText the whole search text is the one word
                // compared.
                words = FilterWithNoiseDictionary(words);
            }

            foreach (string word in words)
            {
                string[] wordForms = new string[] { word };

                if (mode == SearchMode.FreeText || (
                    mode == SearchMode.ExactMatchForPhrases && !isPhrase))
                {
                    // If the native lookup throws, wordForms still holds just the word, so the
                    // literal text is searched instead.
                    try
                    {
                        wordForms = FindWordAPI.GetWordForms(word);
                    }
                    catch (ApplicationException)
                    {
                    }
                }
                foreach (string wordForm in wordForms)
                {
                    FindWordAPI.FindWordFormPositions(text, wordForm, positions);
                }
            }
            
            return positions;
        }

        /// <summary>
        /// Keeps the words not listed in the noise file; throws if that file is missing.
        /// </summary>
        private static string[] FilterWithNoiseDictionary(string[] words)
        {
            return words.Where(n => !NoiseWords.Contains(n)).ToArray();
        }

        private static string[] SplitSearchText(string searchText)
        {
            // Leading or trailing punctuation yields empty entries; an empty string would match
            // everywhere, so they are left out.
            return Regex.Split(searchText, @"[^\w]+").Where(n => n.Length > 0).ToArray();
            
        }

        /// <summary>
        /// Any non-word character, such as a space or hyphen, makes the text a phrase: "кот" is a
        /// word, "серый кот" a phrase.
        /// </summary>
        private static bool IsPhrase(string searchText)
        {
            return Regex.IsMatch(searchText, @"[^\w]");
        }

        /// <summary>
        /// Returns the distinct forms of inputWord collected over all parts of speech. Any failure
        /// other than the two not-found codes throws ApplicationException after the handle and
        /// dictionary are released, and forms gathered before it are discarded. Each call loads,
        /// initializes and tears down the library again.
        /// </summary>
        public static string[] GetWordForms(string inputWord)
        {
            int wfId = 0;
            string[] wordForms = new string[0];
            string errorMessage = string.Empty;
            bool initialized = false, opened = false;
            // Short-circuit evaluation stops at the first path that loads.
            if (LoadLibrary(dllPath) == IntPtr.Zero
                && LoadLibrary(dllPath2) == IntPtr.Zero
                && LoadLibrary(dllPath3) == IntPtr.Zero)
            {
                errorMessage = "Cannot load " + dllName;
            }
            else
            {
                ErrorCode errorCode = WFInit(ref wfId);
                if (errorCode != ErrorCode.None)
                {
                    errorMessage = "Error while initialization with code " + (int)errorCode;
                }
                else
                {
                    // The two flags record how far setup got, so the cleanup below undoes exactly
                    // those steps.
                    initialized = true;
                    errorCode = WFOpenMdt(wfId, DictionaryPath);
                    if (errorCode != ErrorCode.None)
                    {
                        errorMessage = "Error while opening dictionary file insv_ru.lex with code " + (int)errorCode;
                    }
                    else
                    {
                        opened = true;
                        // Part-of-speech codes run through the PartOfSpeech values.
                        for (short pos = (short)PartOfSpeech.wfnoun; pos <= (short)PartOfSpeech.wfinterrogative; pos++)
                        {
                            // A fresh buffer per part of speech keeps the forms of one query out
                            // of the next; the library writes into it in place.
                            byte[] outputWordForms = new byte[5001];
                           
                            errorCode = FindWordAPI.WFAllForms(wfId, inputWord
                                , pos, outputWordForms, false);

                            // The word cannot be expanded, so it is added to any forms found so
                            // far and no further parts of speech are tried.
                            if (errorCode == ErrorCode.NotRussianInput
                                || errorCode == ErrorCode.NotInDictInput)
                            {
                            
                                wordForms = wordForms.Union(new string[] { inputWord }).ToArray();
                                break;
                            }
                            // Uncorresponded is handled like success and the buffer is decoded; an
                            // untouched buffer is all zeros and adds nothing.
                            if (errorCode == ErrorCode.None || errorCode == ErrorCode.Uncorresponded)
                            {
                                Encoding en = Encoding.GetEncoding("windows-1251");
                            
                                char[] delimiters = new char[] { '\0' };
                                // Forms come back as windows-1251 bytes separated by NUL, and the
                                // unused tail of the buffer is trimmed first, so
                                // "кот\0кота\0\0\0…" yields кот and кота.
                                string outputString = en.GetString(outputWordForms).TrimEnd(delimiters);
                            
                                if (!string.IsNullOrEmpty(outputString))
                                {
                                    // Union keeps each form once even when several parts of speech
                                    // return it.
                                    wordForms = wordForms.Union(outputString.Split(delimiters).Where(n => !string.IsNullOrEmpty(n))).ToArray();
                                }
                            }
                            else
                            {
                                errorMessage = "Error while executing query with code " + (int)errorCode;
                                break;
                            }
                        }
                    }
                }
                
                // The dictionary is closed before the handle is terminated, the reverse of setup;
                // the codes these calls return are not checked.
                if(opened)
                {
                    errorCode = WFCloseMdt(wfId);
                } if (initialized)
                {
                    errorCode = WFTerminate(wfId);
                }
            }
            if (!string.IsNullOrEmpty(errorMessage))
            {
                throw new ApplicationException(errorMessage);
            }
            return wordForms;
        }

    }
}
