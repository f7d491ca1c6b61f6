/*
 * Loads one XML file from the folder given by its owning Licence and verifies its signature. The
 * signed text comes from a depth-first walk that joins selected id attributes and trimmed leaf
 * text while skipping the signature element. That text is MD5-hashed to lowercase hex and handed
 * to the COM RSAClass with the embedded public key and the hex signature text. The signature
 * element's name depends on the file name, so only licence.xml and activation.xml have one.
 */
using System;
using System.Xml;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using Interop.QA_Encryption;

namespace QA_LicenceNET
{
    public class LicenceDocument
    {
        private XmlDocument _xml;

        public XmlDocument xml
        {
            get { return _xml; }
        }


        private string _name;

        public string name
        {
            get { return _name; }
        }


        private Licence _manager;

        public Licence manager
        {
            get { return _manager; }
        }

        /// <summary>
        /// Embedded verification key; every signature in both files must come from its matching
        /// private key.
        /// </summary>
        private string _publicKey = "30820120300D06092A864886F70D01010105000382010D00308201080282010100B895A3DCC8FF46335C82DD170AE4F5FE795EB273FC1B0E1B2CCDCFBE893D0CE5A043EA52C75DCEE91051BADFFA82A95DF0AB0970AE78122B4D0B47106E10D0353503891204D6AC8D1289D6C8AE1398F747BE6BE25EC5F3477BC8DC69D73D2320DB8255E58AB6CB0F9225CB1E34A1925D1745A5805215DD01495E891668B3FD4068B6FE31F570079EDD548154985EE82ECA9BCE53998B54E272AA126926906FC27EBA0F1A052C229FCB94F5E87BD00301DD6A9645C0933C3B8212DA80366B6EF805B4B2661DE0AD9A3232F9D9F081D0F590328929EEB4B641D7F4F64D7609FBC7A02A69A4A22A656F8BD1BCBC92319270D9F3437ED162FAA446190130A69E358B020111";


        /// <summary>
        /// Both argument checks run before Load, and Load throws from XmlDocument if the file is
        /// missing or malformed.
        /// </summary>
        public LicenceDocument(string name, Licence manager)
        {
            _xml = new XmlDocument();
            _name = name;
            _manager = manager;
            if (String.IsNullOrEmpty(this.name))
            {
                throw new ArgumentException("Licence document name is empty");
            }
            if (String.IsNullOrEmpty(this.manager.path))
            {
                throw new ArgumentException("Licence path is empty");
            }
            this.Load();
        }


        public void Load()
        {
            this.xml.Load(this.manager.path + this.name);
        }


        public string GetNodeText(string xPathQuery)
        {
            string result = "";
            XmlNode node = this.xml.SelectSingleNode(xPathQuery);
            if (node != null)
            {
                result = node.InnerText.ToString().Trim();
            }
            return result;
        }


        public string GetTextForVerification()
        {
            return this.GetNodeTextForVerification(this.xml.DocumentElement);
        }


        public string GetTextHash()
        {
            return Licence.GetMD5(this.GetTextForVerification());            
        }


        /// <summary>
        /// Any other file name gives "", so no element is skipped when building the verification
        /// text.
        /// </summary>
        private string SignatureName
        {
            get
            {
                if (this.name == "licence.xml")
                {
                    return "licence_signature";
                }
                else if (this.name == "activation.xml")
                {
                    return "activation_signature";
                }
                else
                {
                    return "";
                }
            }
        }




        /// <summary>
        /// For &lt;licence
        /// licence_id="7"&gt;&lt;a&gt;x&lt;/a&gt;&lt;licence_signature&gt;..&lt;/licence_signature&gt;&lt;/licence&gt;,
        /// the result is "7x". An element's id attribute comes before its children, and empty
        /// elements add "".
        /// </summary>
        private string GetNodeTextForVerification(XmlNode node)
        {
            StringBuilder sb = new StringBuilder();

            if (node.Name != SignatureName)
            {
                sb.Append(this.GetImportantAttributeValues(node));
                if (!node.HasChildNodes)
                {
                    sb.Append(node.InnerText.ToString().Trim());
                }
                else
                {
                    foreach (XmlNode childNode in node.ChildNodes)
                    {
                        sb.Append(this.GetNodeTextForVerification(childNode));
                    }
                }
            }

            return sb.ToString();
        }


        /// <summary>
        /// If one of these elements lacks its id attribute, the indexer returns null and reading
        /// Value throws.
        /// </summary>
        private string GetImportantAttributeValues(XmlNode node)
        {
            if (node.Name == "licence")
            {
                return node.Attributes["licence_id"].Value;
            }
            else if (node.Name == "user_profile")
            {
                return node.Attributes["user_id"].Value;
            }
            else if (node.Name == "licence_item")
            {
                return node.Attributes["product_id"].Value;
            }
            else 
            {
                return "";
            }
        }

        /// <summary>
        /// Selects the first element with the signature name anywhere in the document; a missing
        /// one throws, and the text is not trimmed.
        /// </summary>
        public string GetSignatureValue()
        {
            return xml.SelectSingleNode("//" + this.SignatureName).InnerText.ToString();
        }

        public byte[] GetSignatureByteArray()
        {
            return Licence.ByteArrayFromHexString(this.GetSignatureValue());
        }

        public byte[] GetHashFromSignature()
        {
            RSACryptoServiceProvider rsaCsp = new RSACryptoServiceProvider();
            rsaCsp.FromXmlString(this._publicKey);
            return rsaCsp.Decrypt(this.GetSignatureByteArray(), true);
        }

        /// <summary>
        /// The signed message is the 32-character lowercase MD5 hex of the verification text, not
        /// the text itself.
        /// </summary>
        public bool ValidateSignature()
        {
            RSAClass rsa = new RSAClass();            
            rsa.LoadKeys(this._publicKey, "");
            return rsa.VerifyMessage(this.GetTextHash(), this.GetSignatureValue());
        }

    }
}
