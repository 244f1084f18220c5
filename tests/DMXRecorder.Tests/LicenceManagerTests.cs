/*
 * Checks that the licence manager starts without a licence and refuses licence files that belong
 * to another machine, are not validly signed, or are not licence files at all. Each refusal must
 * leave its state and its change event untouched. xUnit builds a fresh instance per test, so each
 * test gets its own temp file and a freshly loaded manager.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using JalromexLED.Model;
using JalromexLED.Model.Licence;
using Xunit;

namespace DMXRecorder.Tests
{
    public sealed class LicenceManagerTests : IDisposable
    {
        private readonly string m_file = Path.GetTempFileName();
        private readonly LicenceManager m_manager = new LicenceManager(new SystemInfo(), false);
        /// <summary>
        /// Counts LicenceChange events; every refusal must leave it at zero.
        /// </summary>
        private int m_nbChanges;

        public LicenceManagerTests()
        {
            m_manager.LicenceChange += licence => m_nbChanges++;
            m_manager.load();
        }

        public void Dispose()
        {
            File.Delete(m_file);
        }

        private void writeLicence(string hardwareID)
        {
            var licence = new Licence { Type = Licence.LicenceType.Full, HardwareID = hardwareID };
            string signature;
            // The signature is made with a throwaway key generated for each file, not with any key
            // the manager is given.
            using (var key = new RSACryptoServiceProvider(2048))
                signature = Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(licence.Content), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            // The XML is written by hand with the same type and hardware ID that were signed.
            File.WriteAllText(m_file, "<licence><type>Full</type><hardwareID>" + hardwareID + "</hardwareID><signature>" + signature + "</signature></licence>");
        }

        private void assertRefused(string reason)
        {
            // importFile must throw with the reason in its message, leave Licence null and raise
            // no LicenceChange.
            var e = Assert.Throws<Exception>(() => m_manager.importFile(m_file));
            Assert.Contains(reason, e.Message);
            Assert.Null(m_manager.Licence);
            Assert.Equal(0, m_nbChanges);
        }

        [Fact]
        public void StartsInTrialWithoutAStoredLicence()
        {
            Assert.Null(m_manager.Licence);
            // The hardware ID must be the same from one SystemInfo to the next, since licences are
            // checked against it.
            Assert.Equal(m_manager.SystemInfo.UniqueID2, new SystemInfo().UniqueID2);
        }

        [Fact]
        public void RefusesALicenceForAnotherHardwareID()
        {
            writeLicence("0000-0000-0000-0000");
            assertRefused("issued for the hardware ID 0000-0000-0000-0000");
        }

        [Fact]
        public void RefusesALicenceNotSignedByTheVendor()
        {
            // The hardware ID matches this machine, so the signature is what gets refused.
            writeLicence(m_manager.SystemInfo.UniqueID2);
            assertRefused("signature does not verify");
        }

        [Fact]
        public void RefusesAFileThatIsNotALicence()
        {
            File.WriteAllText(m_file, "<settings/>");
            assertRefused("not a DMX Recorder licence file");
        }
    }
}
