/*
 * Holds an identifier and a demo flag; button enablement is derived as the flag's negation.
 */
namespace Serialization
{
    public class Identification
    {
        public string UniqueID { get; set; }

        public bool IsDemoActivated { get; set; }

        public bool IsLicenseKeyReleaseButtonEnabled { get { return !IsDemoActivated; } }

    }
}
