// Stand-in for the maker's licence component (FENROTOR_World), written from its callers in
// src/StartUp_Class.cs. Only the members those callers use exist here.
// The real component talks to a licence server that can't be had, so this stand-in ALWAYS
// REFUSES: no key, option, date, setting, file or environment variable makes it pass.
using System;

namespace FENROTOR_World
{
    /// <summary>
    /// The settings StartUp_Class_1.Init fills in before asking for a licence object.
    /// </summary>
    public class LicenseOptions
    {
        public string iCode;

        public string ProductName;

        public Version ProductVersion;

        public object AcadAppCOM;

        public string SpecialKey;

        public License.TrialMode TrialMode;

        public int TrialLimit;

        public string AlternativeMessage1;

        public string AppPath;
    }

    public class License
    {
        public enum TrialMode
        {
            PerSession
        }

        /// <summary>
        /// The text every check returns. It is never the value the plug-in expects for a valid
        /// licence.
        /// </summary>
        private const string Refusal = "NOT LICENSED";

        /// <summary>
        /// Builds a licence object; the options and the key are not checked because no key is
        /// ever valid here.
        /// </summary>
        public static License NewLicense(LicenseOptions options, string key)
        {
            return new License();
        }

        /// <summary>
        /// Always refuses: returns the fixed refusal text whatever the arguments.
        /// </summary>
        public string CheckLicenseOrTrial(bool showDialog, ref int delayTime, bool silent)
        {
            return Refusal;
        }
    }
}
