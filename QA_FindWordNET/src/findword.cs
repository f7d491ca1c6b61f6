/*
 * Builds a search snippet. FindWords normalizes the text and search text, gets whole-word match
 * positions from FindWordAPI.FindPositions, sorts them and picks as Saturation the match with the
 * smallest total distance to all others. SetInterval cuts a window around that match, and
 * GetDescription wraps each match inside it in start and end tags, while GetFromInterval returns
 * the distinct matched forms there instead. State passes through instance fields, so FindWords
 * must run before SetInterval or GetFromInterval, and each search replaces the previous results.
 */
using System;
using System.Collections;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace QA_FindWordNET
{
    public enum SearchMode
    {
        ExactMatch,
        ExactMatchForPhrases,
        FreeText
    }

    public class FindWord
    {
        #region Private members

        /// <summary>
        /// Maps a match start index, as a string, to the word form found there; the indices refer
        /// to Text, the preprocessed text.
        /// </summary>
        private Hashtable result;
        private int[] positions = new int[0];
        private int[] positionsInInterval = new int[0];
        /// <summary>
        /// Start index of the chosen central match, or 0 when nothing was found.
        /// </summary>
        private int saturation;

        private string text;
        private string searchText;
        private int startPosition;
        private int endPosition;
        private string description;

        /// <summary>
        /// By default single words are expanded into their forms and phrases are searched
        /// literally.
        /// </summary>
        private SearchMode searchMode = SearchMode.ExactMatchForPhrases;
        private bool useNoiseFiltration = true;
        private bool replaceHtml = true;
        
        #endregion

        #region Public members

        public Hashtable Result { get { return result; } internal set { result = value; } }
        public int[] Positions { get { return positions; } set { positions = value; } }
        public int[] PositionsInInterval {get { return positionsInInterval; } set { positionsInInterval = value; } }
        public int Saturation { get { return saturation; } set { saturation = value; } }
        public string Text { get { return text; } }
        public string SearchText { get { return searchText; } }
        public int StartPosition { get { return startPosition; } set { startPosition = value; } }
        public int EndPosition { get { return endPosition; } set { endPosition = value; } }
        public string Description { get { return description; } set { description = value; } }
        public SearchMode SearchMode { get { return searchMode; } set { searchMode = value; } }
        public bool UseNoiseFiltration { get { return useNoiseFiltration; } set { useNoiseFiltration = value; } }
        public bool ReplaceHtml { get { return replaceHtml; } set { replaceHtml = value; } }  
      
        /// <summary>
        /// Returns the number of distinct match positions.
        /// </summary>
        public long FindWords(string text, string searchText)
        {
            int size = 0;
            FindWords(text, searchText, ref size);
            return size;
        }

        public void FindWords(string text, string searchText, ref int size)
        {
            this.text = Preprocess(text);
            this.searchText = Preprocess(searchText);
            // Lowercasing maps each character to one character, so positions found in the
            // lowercased copy index straight into Text, which keeps its original case.
            Result = FindWordAPI.FindPositions(Text.ToLowerInvariant(), SearchText.ToLowerInvariant(), SearchMode, UseNoiseFiltration);
            size = Result.Count;
            // A search without matches must not keep the positions of the one before.
            Positions = new int[0];
            Saturation = 0;
            if (Result.Count > 0)
            {
                //sorted via LINQ
                string[] positionNames = new string[Result.Count];
                Result.Keys.CopyTo(positionNames, 0);
                // Keys are strings, so they are parsed and sorted ascending; GetDescription relies
                // on this order.
                Positions = positionNames.Select(n => int.Parse(n)).OrderBy(s => s).ToArray();
               

                // The match with the smallest sum of distances to all matches wins, ties going to
                // the earliest position. For positions 0, 10, 12 and 40 the sums are 62, 42, 42
                // and 98, so Saturation becomes 10.
                int[] saturations = new int[Result.Count];
                for (int i = 0; i < saturations.Length; i++)
                {
                    saturations[i] = positions.Select(n => Math.Abs(n - positions[i])).Sum();
                }
                int index = saturations.Select((n, i) => new { Saturation = n, Index = i })
                                        .Where(n => n.Saturation == saturations.Min())
                                        .Select(n => n.Index).First();
                Saturation = Positions[index];
            }
        }

        /// <summary>
        /// Removes everything from &lt; to the next &gt;, collapses each run of whitespace to one
        /// space and trims both ends, so "a\n\t&lt;b&gt;b&lt;/b&gt;" becomes "a b".
        /// </summary>
        private string Preprocess(string text)
        {
            string output = text;
            if (ReplaceHtml)
            {
                Regex exp = new Regex("<[^\\>]+>");
                output = exp.Replace(output, "");
            }
            Regex regStripSpaces = new Regex(@"[\s]+");
            output = regStripSpaces.Replace(output, " ");
            output = output.TrimEnd(' ');
            return output.TrimStart(' ');
        }

        public int[] GetPositions(ref int[] arr)
        {            
            return Positions;
        }

        public int GetSaturation()
        {
            return Saturation;
        }

        /// <summary>
        /// Sets StartPosition, EndPosition, Description and PositionsInInterval from the last
        /// FindWords. Size 0 takes the whole text. Otherwise a 3-letter match at 30 with size 10
        /// gives 20 to 43 before the bounds are clamped and widened.
        /// </summary>
        private void SetInterval(int size)
        {
            int li, ri;
            if (size == 0)
            {
                li = 0;
                ri = Text.Length;
            }
            else
            {
                if (Result.Count == 0)
                {
                    //из-за длины интервала может найти что-либо и без слов
                    li = 0;
                    ri = li + size;
                }
                else
                {
                    //интервал в обе стороны от наиболее насыщенной позиции
                    li = Saturation - size;
                    ri = Saturation + ((string)Result[Saturation.ToString()]).Length + size;                    
                }
                if (li < 0)
                {
                    li = 0;
                }
                if (ri > Text.Length)
                {
                    ri = Text.Length;
                }
                //смещаемся, чтобы не резать слова
                while (li > 0 && !FindWordAPI.IsBreak(Text[li - 1]))
                    li--;
                while (ri < Text.Length && !FindWordAPI.IsBreak(Text[ri]))
                    ri++;
            }
            StartPosition = li;
            EndPosition = ri;
            Description = Text.Substring(StartPosition, EndPosition - StartPosition);


            PositionsInInterval = Positions.Where(n => n >= StartPosition && n <= EndPosition).ToArray();
        }

        /// <summary>
        /// Fills saturation with the central match position and arraySize with the number of
        /// distinct forms matched inside the window, which are returned.
        /// </summary>
        public string[] GetFromInterval(int intervalSize, ref int arraySize, ref int saturation)
        {
            saturation = Saturation;
            SetInterval(intervalSize);
          
            string[] substrings = PositionsInInterval.Select(n => (string)Result[n.ToString()]).Distinct().ToArray();
            arraySize = substrings.Length;
            return substrings;

        }

        public string GetDescription(
            string text,
            string searchText,
            string startTag,
            string endTag,
            int descriptionSize)
        {
            FindWords(text, searchText); //находим позиции и насыщенную выбираем        
            SetInterval(descriptionSize); //интервал              
            // Every earlier match in the window has gained both tags, so each insertion point
            // moves right by i times their combined length. With <b> and </b>, 7 characters
            // together, the second match at relative offset 10 is tagged at 17.
            int tagSum = startTag.Length + endTag.Length;
            StringBuilder descriptionWithTags = new StringBuilder(Description);
            int[] modifiedPositions = PositionsInInterval.Select(n => n - StartPosition).ToArray();
            //заменяем позиции в интервале на позиции с тегами
            for (int i = 0; i < modifiedPositions.Length; i++)
            {
                int currentPosition = modifiedPositions[i] + i * tagSum;      
                string currentWord = ((string)(Result[PositionsInInterval[i].ToString()]));
                descriptionWithTags.Insert(currentPosition, startTag);
                int endPosition = currentPosition + currentWord.Length + startTag.Length;
                // A match that reaches the end of the window gets its end tag appended rather than
                // inserted.
                if(endPosition >= descriptionWithTags.Length)
                {
                    descriptionWithTags.Append(endTag);
                }
                else
                {
                    descriptionWithTags.Insert(endPosition, endTag);                    
                }

            }
            return descriptionWithTags.ToString();
        }

        #endregion
    }
}
