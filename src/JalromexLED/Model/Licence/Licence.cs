namespace JalromexLED.Model.Licence
{
    /// <summary>
    /// What a licence file holds: its type, the hardware ID it was issued for and the vendor's
    /// signature over both.
    /// </summary>
    public class Licence
    {
        public enum LicenceType
        {
            Trial,
            Full
        }

        public LicenceType Type { get; set; }
        public string HardwareID { get; set; }
        public string Signature { get; set; }

        /// <summary>
        /// The signed content, e.g. "Full|1A2B-3C4D-5E6F-7A8B".
        /// </summary>
        public string Content
        {
            get { return Type + "|" + HardwareID; }
        }
    }
}
