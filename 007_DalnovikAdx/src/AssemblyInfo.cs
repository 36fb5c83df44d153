using Dalnovik.Installer;

// The snap-in that the installer registers for PowerShell (Add-PSSnapIn Caltafen.Adx); the Adx UI
// adds it to the runspace it runs the commands in.
[assembly: PowerShellSnapIn("Caltafen.Adx", "Gets computers from Active Directory for the Caltafen computer commands.", "Dalnovik", "1.0")]
