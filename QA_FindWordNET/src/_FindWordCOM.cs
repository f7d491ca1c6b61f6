/*
 * Declares the IDispatch interface FindWordCOM implements, with GetDescription under dispatch id 1
 * so late-bound callers reach it by name.
 */
namespace QA_FindWordNET
{
    using System.Runtime.InteropServices;

    [GuidAttribute("2FA1C5B7-2EE1-4B9A-BD46-45F884BDB774")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface _FindWordCOM
    {
        [DispId(1)]
        string GetDescription(
            string text,
            string searchText,
            string startTag,
            string endTag,
            int descriptionSize,
            bool exactMatch,
            bool filterNoise);
    }
}
