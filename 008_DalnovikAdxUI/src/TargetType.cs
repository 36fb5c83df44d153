namespace Dalnovik.Adx.UI
{
    /// <summary>
    /// The kind of directory objects a Target is made of; it picks the Get-CaltafenADComputer
    /// parameter of the target's command line (-name, -dn, -group or -domain). The names are also the
    /// keys of the target images.
    /// </summary>
    public enum TargetType
    {
        /// <summary>No objects: the command line is the bare cmdlet name.</summary>
        None,

        /// <summary>Objects of any other kind, or of several kinds, named by distinguished name.</summary>
        DistinguishedName,

        /// <summary>Computer objects.</summary>
        ComputerNames,

        /// <summary>Groups.</summary>
        Groups,

        /// <summary>Domains.</summary>
        Domain
    }
}
