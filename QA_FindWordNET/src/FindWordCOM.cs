/*
 * Exposes snippet building to COM clients under a fixed class id and ProgId; with
 * ClassInterfaceType.None only the _FindWordCOM dispatch interface is visible.
 */
namespace QA_FindWordNET
{
    using System.Runtime.InteropServices;

    [GuidAttribute("E3767F0C-135F-449D-9291-01F98CBFB624")]
    [ProgId("QA_FindWord.FindWordCOM")]
    [ClassInterface(ClassInterfaceType.None)]
    public class FindWordCOM : _FindWordCOM
    {
        public string GetDescription(
            string text,
            string searchText,
            string startTag,
            string endTag,
            int descriptionSize,
            bool exactMatch,
            bool filterNoise)
        {
            // A fresh FindWord per call shares no state between COM calls; from here only
            // ExactMatch or FreeText can be chosen.
            FindWord fw = new FindWord()
            {
                SearchMode = exactMatch ? SearchMode.ExactMatch : SearchMode.FreeText,
                UseNoiseFiltration = filterNoise
            };
            return fw.GetDescription(
                   text
                 , searchText
                 , startTag
                 , endTag
                 , descriptionSize);
        }
    }
}
