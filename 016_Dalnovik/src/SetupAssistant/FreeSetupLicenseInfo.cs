namespace Dalnovik.SetupAssistant
{
    using System;

    /// <summary>
    /// Free Setup license information
    /// </summary>
    class FreeSetupLicenseInfo : ILicenseInfo
    {
        #region Properties


        /// <summary>
        /// Gets if the license is valid
        /// </summary>
        public bool HasValidLicense
        {
            // This license is valid in all cases; every other state below is fixed to match.
            get { return true; }
        }

        /// <summary>
        /// Gets the licensees name.
        /// </summary>
        public string CustomerName
        {
            get { return String.Empty; }
        }

        /// <summary>
        /// Gets the number of licensed seats.
        /// </summary>
        public int NumberOfSeats
        {
            // Zero seats here does not mean unlicensed, because HasValidLicense is always true.
            get { return 0; }
        }

        /// <summary>
        /// Gets whether no license was found.
        /// </summary>
        public bool IsMissing
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Gets whether a trial license was found.
        /// </summary>
        public bool IsTrial
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Gets whether the license is no longer valid.
        /// </summary>
        public bool IsExpired
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Gets the date until the trial period is valid.
        /// </summary>
        public DateTime TrialValidTo
        {
            // MaxValue means the trial period never ends.
            get { return DateTime.MaxValue; }
        }


        #endregion

        #region Methods


        /// <summary>
        /// Installs a new license.
        /// </summary>
        /// <param name="filePath">The path to the license file</param>
        public void UpdateLicense(string filePath)
        {

        }

        #endregion

    }
}
