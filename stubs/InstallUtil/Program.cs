// Stands in for the .NET Framework's InstallUtil.exe: InstallUtil.exe [/u | /uninstall] [/Name=value ...] assembly.dll
// loads the assembly and runs its public [RunInstaller(true)] Installer classes: Install then Commit (Rollback when
// Install fails), or Uninstall with /u. Each installer sits two levels under a root TransactedInstaller, and all
// three share one InstallContext whose Parameters hold "assemblypath" and each /Name=value (keys in lower case).
// The saved state is kept beside the assembly in assembly.InstallState for the uninstall. Exit code 0 on success,
// 1 on failure with the error on stderr.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text.RegularExpressions;

namespace InstallUtil
{
    /// <summary>
    /// The command-line installer.
    /// </summary>
    public static class Program
    {
        private const string NestedStatesKey = "nestedStates";

        public static int Main(string[] args)
        {
            bool uninstall = false;
            string assemblyPath = null;
            var parameters = new Dictionary<string, string>();
            foreach (string arg in args)
            {
                Match option = Regex.Match(arg, "^[/-]([A-Za-z][A-Za-z0-9_]*)(=(.*))?$", RegexOptions.Singleline);
                if (option.Success && (option.Groups[1].Value.Equals("u", StringComparison.OrdinalIgnoreCase) || option.Groups[1].Value.Equals("uninstall", StringComparison.OrdinalIgnoreCase)) && !option.Groups[2].Success)
                {
                    uninstall = true;
                }
                else if (option.Success && option.Groups[2].Success)
                {
                    parameters[option.Groups[1].Value] = option.Groups[3].Value;
                }
                else if (!option.Success && assemblyPath == null)
                {
                    assemblyPath = Path.GetFullPath(arg);
                }
                else
                {
                    return Fail("Usage: InstallUtil.exe [/u | /uninstall] [/Name=value ...] assembly.dll (unexpected: " + arg + ")", null);
                }
            }

            if (assemblyPath == null)
            {
                return Fail("Usage: InstallUtil.exe [/u | /uninstall] [/Name=value ...] assembly.dll", null);
            }

            List<Installer> installers;
            try
            {
                installers = CreateInstallers(assemblyPath, parameters);
            }
            catch (Exception e)
            {
                return Fail("Cannot load the installers of " + assemblyPath + ".", e);
            }

            if (installers.Count == 0)
            {
                Console.WriteLine("No public installers with the RunInstaller(true) attribute were found in " + assemblyPath + ".");
                return 0;
            }

            string statePath = Path.ChangeExtension(assemblyPath, ".InstallState");
            return uninstall ? Uninstall(installers, statePath) : Install(installers, statePath);
        }

        /// <summary>
        /// One instance of each installer class, each under an assembly-level installer under a root
        /// TransactedInstaller, all with the same context.
        /// </summary>
        private static List<Installer> CreateInstallers(string assemblyPath, Dictionary<string, string> parameters)
        {
            var context = new InstallContext();
            context.Parameters["assemblypath"] = assemblyPath;
            foreach (KeyValuePair<string, string> parameter in parameters)
            {
                context.Parameters[parameter.Key.ToLowerInvariant()] = parameter.Value;
            }

            var root = new TransactedInstaller { Context = context };
            var assemblyLevel = new Installer { Context = context };
            root.Installers.Add(assemblyLevel);

            Assembly assembly = Assembly.LoadFrom(assemblyPath);
            var installers = new List<Installer>();
            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                // Types that need assemblies missing here (e.g. WPF on Mono) are left out.
                types = e.Types.Where(t => t != null).ToArray();
            }

            foreach (Type type in types.Where(t => t.IsPublic && !t.IsAbstract && typeof(Installer).IsAssignableFrom(t)))
            {
                var attribute = (RunInstallerAttribute)Attribute.GetCustomAttribute(type, typeof(RunInstallerAttribute), false);
                if (attribute != null && attribute.RunInstaller)
                {
                    var installer = (Installer)Activator.CreateInstance(type);
                    installer.Context = context;
                    assemblyLevel.Installers.Add(installer);
                    installers.Add(installer);
                }
            }

            return installers;
        }

        /// <summary>
        /// Install for each installer, then Commit for each; when an Install fails, Rollback for it and
        /// the ones before it, in reverse order.
        /// </summary>
        private static int Install(List<Installer> installers, string statePath)
        {
            var states = new IDictionary[installers.Count];
            var savedState = new Hashtable { { NestedStatesKey, states } };
            for (int i = 0; i < installers.Count; i++)
            {
                states[i] = new Hashtable();
                try
                {
                    Console.WriteLine("Installing " + installers[i].GetType().FullName + ".");
                    installers[i].Install(states[i]);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("An exception occurred during the Install phase; rolling back.");
                    Report(e);
                    for (int j = i; j >= 0; j--)
                    {
                        try
                        {
                            installers[j].Rollback(states[j]);
                        }
                        catch (Exception rollbackError)
                        {
                            Console.Error.WriteLine("An exception occurred during the Rollback phase.");
                            Report(rollbackError);
                        }
                    }

                    return 1;
                }
            }

            try
            {
                for (int i = 0; i < installers.Count; i++)
                {
                    installers[i].Commit(states[i]);
                }
            }
            catch (Exception e)
            {
                return Fail("An exception occurred during the Commit phase.", e);
            }
            finally
            {
                Save(savedState, statePath);
            }

            Console.WriteLine("The install completed successfully.");
            return 0;
        }

        /// <summary>
        /// Uninstall for each installer in reverse order with the state saved at install; every
        /// installer runs even when one fails.
        /// </summary>
        private static int Uninstall(List<Installer> installers, string statePath)
        {
            IDictionary[] states = Load(statePath, installers.Count);
            int result = 0;
            for (int i = installers.Count - 1; i >= 0; i--)
            {
                try
                {
                    Console.WriteLine("Uninstalling " + installers[i].GetType().FullName + ".");
                    installers[i].Uninstall(states[i]);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("An exception occurred during the Uninstall phase.");
                    Report(e);
                    result = 1;
                }
            }

            if (result == 0)
            {
                File.Delete(statePath);
                Console.WriteLine("The uninstall completed successfully.");
            }

            return result;
        }

        private static void Save(Hashtable savedState, string statePath)
        {
            using (FileStream stream = File.Create(statePath))
            {
                new BinaryFormatter().Serialize(stream, savedState);
            }
        }

        /// <summary>
        /// The saved states, or empty ones when there is no state file or it is for other installers.
        /// </summary>
        private static IDictionary[] Load(string statePath, int count)
        {
            if (File.Exists(statePath))
            {
                using (FileStream stream = File.OpenRead(statePath))
                {
                    var states = ((Hashtable)new BinaryFormatter().Deserialize(stream))[NestedStatesKey] as IDictionary[];
                    if (states != null && states.Length == count)
                    {
                        return states;
                    }
                }
            }

            return Enumerable.Range(0, count).Select(i => (IDictionary)new Hashtable()).ToArray();
        }

        private static int Fail(string message, Exception e)
        {
            Console.Error.WriteLine(message);
            if (e != null)
            {
                Report(e);
            }

            return 1;
        }

        /// <summary>
        /// The exception and its inner exceptions, one line each.
        /// </summary>
        private static void Report(Exception e)
        {
            for (Exception inner = e; inner != null; inner = inner.InnerException)
            {
                Console.Error.WriteLine(inner.GetType().FullName + ": " + inner.Message);
            }
        }
    }
}
