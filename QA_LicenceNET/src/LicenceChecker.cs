/*
 * COM-visible class that gives COM clients the licence check and licence lookups through the
 * _Checker dispatch interface. Check runs the full check at most once successfully per instance,
 * while GetLicenceData reloads everything on every call.
 */
using System;
using System.Xml;
using System.Security.Cryptography;
using Interop.QA_Encryption;
using Microsoft.Win32;
using System.Runtime.InteropServices;

namespace QA_LicenceNET
{
    [Guid("88EE71F5-76D3-492E-8DAD-3906D0688569"), ProgId("QA_LicenceNET.Checker"), ClassInterface(ClassInterfaceType.None)]
    public class LicenceChecker : _Checker
    {
        /// <summary>
        /// Set only after CheckLicence returns without throwing, so a failed check runs again on
        /// the next call.
        /// </summary>
        private bool isChecked;

        public LicenceChecker()
        {
            isChecked = false;
        }

        public void Check()
        {
            if (!isChecked)
            {
                Licence licence = new Licence();
                licence.CheckLicence();
                isChecked = true;
            }
        }

        /// <summary>
        /// Builds a new Licence, which re-reads the registry and both files, and runs no signature
        /// or activation check; an attribute returns its raw Value, an element its trimmed text,
        /// and no match returns "".
        /// </summary>
        public string GetLicenceData(string xPathQuery)
        {
            Licence licence = new Licence();
            XmlNode node = licence.licenceXml.xml.SelectSingleNode(xPathQuery);
            if (node == null)
            {
                return "";
            }
            else
            {
                if (node is XmlAttribute)
                {
                    return node.Value;
                }
                else
                {
                    return node.InnerText.Trim();
                }
            }
        }
    }
}
