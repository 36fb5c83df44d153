using Dalnovik.Installer;

// The snap-in that the installer registers for PowerShell (Add-PSSnapIn Caltafen.GPUpdate); the installer also
// registers its commands for the Adx UI under this name.
[assembly: PowerShellSnapIn("Caltafen.GPUpdate", "Updates group policy and Windows Update on computers, and starts, stops and restarts them.", "Dalnovik", "1.0")]
