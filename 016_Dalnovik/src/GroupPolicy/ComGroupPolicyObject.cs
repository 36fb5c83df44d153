namespace Dalnovik.GroupPolicy
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// The Group Policy object coclass of gpedit.dll; a new instance is an empty GPO object to open
    /// or create a policy through <see cref="IComGroupPolicyObject"/>.
    /// </summary>
    [ComImport]
    [Guid("EA502722-A23D-11d1-A7D3-0000F87571E3")]
    internal class ComGroupPolicyObject
    {
    }

    /// <summary>
    /// The interface as it is asked for on Vista and later: the same interface identifier, so the
    /// cast queries the object for it and the methods are called through
    /// <see cref="IComGroupPolicyObject"/>.
    /// </summary>
    [ComImport]
    [Guid("EA502723-A23D-11d1-A7D3-0000F87571E3")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IComGroupPolicyObject2 : IComGroupPolicyObject
    {
    }
}
