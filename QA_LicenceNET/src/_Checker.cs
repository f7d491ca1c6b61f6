/*
 * Late-bound COM clients call these members by their DispId numbers, so the numbers must stay
 * fixed.
 */
using System;
using System.Runtime.InteropServices;

namespace QA_LicenceNET
{
    [Guid("230B642D-151B-4616-B2A0-1A898B0D05DB"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface _Checker
    {
        [DispId(1)]
        void Check();

        [DispId(2)]
        string GetLicenceData(string xPathQuery);
    }
}
