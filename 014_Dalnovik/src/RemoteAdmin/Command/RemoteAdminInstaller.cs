using System.ComponentModel;
using Dalnovik.Adx;

namespace Dalnovik.RemoteAdmin.Command
{
    /// <summary>
    /// RunInstaller(true) lets installer tools find this class. All behaviour comes from
    /// CaltafenAdxCommandInstaller.
    /// </summary>
    [RunInstaller( true )]
    public class RemoteAdminInstaller : CaltafenAdxCommandInstaller
    {
    }
}
