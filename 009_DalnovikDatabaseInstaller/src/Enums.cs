namespace Dalnovik.DatabaseInstaller
{
    /// <summary>
    /// The different types of permission configuations available.
    /// </summary>
    public enum SecurityConfigurationTypes
    {
        /// <summary>
        /// Means no reporting role. The security checks treat it as already configured, so it never
        /// makes an upgrade required.
        /// </summary>
        None = 0,

        /// <summary>
        /// Gives users and computer accounts permissions to read/write Inventory audit
        /// reports in the Caltafen database, specfically the CaltafenInventoryAccessRole.
        /// </summary>
        Inventory = 1,

        /// <summary>
        /// Gives users and computer accounts permissions to read/write Command audit reports
        /// database, specfically the CaltafenCommandAccessRole.
        /// </summary>
        Command = 2,

        /// <summary>
        /// Gives users and computer accounts permissions to read/write Sep audit reports
        /// database, specfically the CaltafenSepAccessRole.
        /// </summary>
        Sep = 3
    }

    /// <summary>
    /// Returned progress of installation or upgrade
    /// </summary>
    /// <param name="scriptName">The name of the file being applied.</param>
    /// <param name="progressRatio">Value between 0-1 suggesting account of current progress that's been completed.</param>
    public delegate void ProgressChanged(string scriptName, double progressRatio);

    /// <summary>
    /// Different types of databases.
    /// </summary>
    public enum CaltafenDatabaseType
    {
        /// <summary>
        /// This database is the main Caltafen database, contains audit data for Caltafen Deploy and Inventory.
        /// </summary>
        Caltafen3 = 0,

        /// <summary>
        /// Contains data needed to use Caltafen SelfServicePortal.
        /// </summary>
        SelfServicePortal = 1
    }
}
