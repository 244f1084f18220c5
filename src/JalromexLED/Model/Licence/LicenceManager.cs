/*
 * Reads a licence XML file and accepts it only if its hardware ID equals this computer's and its
 * RSA signature over Content verifies with the embedded public key. load reads the stored copy
 * under the user's application data folder. importFile checks another file first, then copies it
 * over the stored copy. Both routes end in setLicence, which sets Licence and raises
 * LicenceChange. load swallows failures, while importFile lets them propagate with messages naming
 * the cause.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace JalromexLED.Model.Licence
{
    /// <summary>
    /// Loads and imports the licence file. A licence is valid when its RSA signature verifies with
    /// the vendor's public key and it was issued for this computer's hardware ID.
    /// </summary>
    public class LicenceManager
    {
        /// <summary>
        /// The key is in the RSAKeyValue XML form that FromXmlString reads; it holds only modulus
        /// and exponent, so it can verify signatures but not make them.
        /// </summary>
        private const string VENDOR_PUBLIC_KEY = "<RSAKeyValue><Modulus>tBRf1IjimoDzyDzOtLiCV1v1BU8KSbk9tZ73Pi1ZHofUyacbP0qMJ2QN+dsoRsMFArn0nx6jgPWj3ewSYZ5dJBvUTPP4IH0m9KtqFa0n72QqNrz3XIxflii8O9FT6rP32rHmadzZ+9D+i1lud5Vg7JE0Pl/Fxj1DGt2xlKTkC7rHUmhUfUALBCjyEG7pwcfPRDeyhJtpnfQXRomtwsDc4rgCMBOngFQTtV4C++hxFiAKC7l+2ILyLsbzstfF7KVULcKEIUwfMUEAlT/eXJVbJMjuxB1P4JsNrsQ+jkA5lgfADLGxoVqWqoyb16nohwam2qRML+QUWbqZOveF/+YXMw==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        public delegate void LicenceChangeHandler(Licence licence);
        /// <summary>
        /// Raised on the thread that called load or importFile, with the new licence; not raised
        /// when load finds no file or fails.
        /// </summary>
        public event LicenceChangeHandler LicenceChange;

        /// <summary>
        /// With loadNow false, Licence stays null until load is called, so a caller can subscribe
        /// to LicenceChange first and hear the loaded licence.
        /// </summary>
        public LicenceManager(SystemInfo systemInfo, bool loadNow)
        {
            SystemInfo = systemInfo;
            if (loadNow)
                load();
        }

        public SystemInfo SystemInfo { get; private set; }

        /// <summary>
        /// Null while there is no valid licence.
        /// </summary>
        public Licence Licence { get; private set; }

        private static string StoredLicencePath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DMXRecorder", "licence.xml"); }
        }

        /// <summary>
        /// A missing or invalid stored licence leaves Licence null.
        /// </summary>
        public void load()
        {
            if (!File.Exists(StoredLicencePath))
                return;
            try
            {
                // Format, hardware and signature failures are all swallowed, so a bad stored file
                // leaves Licence as it was rather than resetting it.
                setLicence(readValidLicence(StoredLicencePath));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Throws, changing nothing, unless the file holds a valid licence.
        /// </summary>
        public void importFile(string path)
        {
            // Validation runs before the copy, so a rejected file never overwrites the stored
            // licence.
            Licence licence = readValidLicence(path);
            // CreateDirectory does nothing if the folder exists; File.Copy needs it on the first
            // import.
            Directory.CreateDirectory(Path.GetDirectoryName(StoredLicencePath));
            File.Copy(path, StoredLicencePath, true);
            setLicence(licence);
        }

        private void setLicence(Licence licence)
        {
            Licence = licence;
            if (LicenceChange != null)
                LicenceChange(licence);
        }

        /// <summary>
        /// Runs three checks in order, each throwing its own message: the XML parses with type,
        /// hardwareID and signature elements, the hardware ID matches, and the signature verifies.
        /// </summary>
        private Licence readValidLicence(string path)
        {
            Licence licence;
            try
            {
                var document = new XmlDocument();
                document.Load(path);
                XmlNode root = document["licence"];
                licence = new Licence();
                // A missing element makes InnerText throw on null, and a type other than Trial or
                // Full makes Enum.Parse throw; both become the not-a-licence error below.
                licence.Type = (Licence.LicenceType)Enum.Parse(typeof(Licence.LicenceType), root["type"].InnerText);
                licence.HardwareID = root["hardwareID"].InnerText;
                licence.Signature = root["signature"].InnerText;
            }
            catch (Exception e)
            {
                throw new Exception("This file is not a DMX Recorder licence file.", e);
            }

            // Checked before the signature, so a licence for another machine gets this more
            // precise message.
            if (licence.HardwareID != SystemInfo.UniqueID2)
                throw new Exception("This licence was issued for the hardware ID " + licence.HardwareID + ", not for this computer's " + SystemInfo.UniqueID2 + ".");

            bool verified;
            try
            {
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(VENDOR_PUBLIC_KEY);
                    // Content is rebuilt from the parsed fields, e.g. "Full|1A2B-3C4D-5E6F-7A8B",
                    // as UTF-8 bytes and checked with SHA-256 and PKCS#1 v1.5 padding, so the
                    // signature must cover exactly those bytes.
                    verified = rsa.VerifyData(Encoding.UTF8.GetBytes(licence.Content), Convert.FromBase64String(licence.Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            catch (Exception)
            {
                // A signature that is not valid Base64 throws here and counts as a failed
                // verification.
                verified = false;
            }
            if (!verified)
                throw new Exception("The licence's signature does not verify: it was not issued by the vendor.");

            return licence;
        }
    }
}
