/*
 * License storage locations, implicitly numbered: AD 0, IniFile 1, Registry 2.
 */
namespace Dalnovik.Security.License
{
    public enum LicensePersistenceType
    {
        AD,
        IniFile,
        Registry
    }

}
