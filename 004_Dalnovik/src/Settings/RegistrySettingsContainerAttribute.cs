using System;

namespace Dalnovik.Settings
{
    /// <summary>
    /// Marks a class whose <see cref="RegistrySettingAttribute"/> properties are registry values
    /// under <see cref="RegistryRoot"/>, a path that begins with the full hive name
    /// (for example "HKEY_LOCAL_MACHINE\Software\Product").
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class RegistrySettingsContainerAttribute : Attribute
    {
        public RegistrySettingsContainerAttribute(string registryRoot)
        {
            RegistryRoot = registryRoot;
        }

        public string RegistryRoot { get; private set; }
    }
}
