using Dalnovik.Installer;

// The snap-in that the installer registers for PowerShell (Add-PSSnapIn Caltafen.GPUpdatePro); the installer also
// registers its commands for the Adx UI under this name.
[assembly: PowerShellSnapIn("Caltafen.GPUpdatePro", "Pings computers, reads their registry, runs commands and sends messages on them, and starts the remote tools.", "Dalnovik", "1.0")]
