/*
 * Adds five context-menu identifiers to the adminContextMenu attribute of the computer, user,
 * organizationalUnit, group and domainDNS display specifier objects in every language container
 * under the directory's DisplaySpecifiers container, and checks whether they are all present.
 * Validate and Execute both find that container through RootDSE, list its child language
 * containers, and walk them in turn, advancing a determinate progress bar one step per language. A
 * check reads an object's adminContextMenu values, which have the form "order,identifier", and
 * compares only the identifier part. An add appends a value whose order is one above the highest
 * order already on that object. Validate treats a failure inside one language as "not installed",
 * while Execute stops at the first failure and rethrows it.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security;
using Dalnovik.Diagnostics;

namespace Dalnovik.SetupAssistant.Model
{
    [StepCommand(StepType.DisplaySpecifier)]
    [SecurityCritical]
    internal class DisplaySpecifierCommand : StepBase
    {
        /// <summary>
        /// These are the five identifiers that are written to and searched for in adminContextMenu,
        /// one per object type. Checks upper-case both sides, so letter case does not matter.
        /// Changing a value stops the check from finding identifiers that were already written, and
        /// the next run would add a second entry.
        /// </summary>
        private const string CaltafenComputerDisplaySpecifier = "{f27de543-395d-4151-8e7d-834f06200ae4}";
        private const string CaltafenDomainDisplaySpecifier = "{f27de543-395d-4151-8e7d-834f06200ae8}";
        private const string CaltafenGroupDisplaySpecifier = "{f27de543-395d-4151-8e7d-834f06200ae7}";
        private const string CaltafenOuDisplaySpecifier = "{f27de543-395d-4151-8e7d-834f06200ae6}";
        private const string CaltafenUserDisplaySpecifier = "{f27de543-395d-4151-8e7d-834f06200ae5}";

        public DisplaySpecifierCommand(Component parentComponent, string path) : base(parentComponent, path)
        {
        }

        /// <summary>
        /// The bar is determinate: ProgressValue is set to fractions from 1/n up to 1 as the n
        /// language containers are processed.
        /// </summary>
        protected override bool UseProgressBar
        {
            get
            {
                return true;
            }
        }

        public override bool IsProgressBarIndeterminate
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// The exception is logged as the exit and then rethrown with a bare throw, so the caller
        /// still gets the original exception and stack trace.
        /// </summary>
        protected internal override void Execute()
        {
            Tracer.LogEntrance();
            try
            {
                RegisterDisplaySpecifiers();
            }
            catch (Exception exception)
            {
                Tracer.LogExit(exception);
                throw;
            }
            Tracer.LogExit();
        }

        /// <summary>
        /// Returns true only when every language container already holds all five identifiers. A
        /// COMException raised outside the per-language try, such as while reading RootDSE or
        /// listing the languages, is caught here and becomes a one-line StatusMessage, and the step
        /// reports false. Exceptions of other types propagate to the caller.
        /// </summary>
        protected internal override bool Validate()
        {
            Tracer.LogEntrance();
            var retVal = false;

            try
            {
                if (DisplaySpecifiersInstalled())
                {
                    retVal = true;
                }
            }
            catch (COMException e)
            {
                // Builds "message (code)" with the error code as eight upper-case hex digits, so
                // ErrorCode 255 becomes "000000FF". The line breaks are then stripped so the
                // status text stays on one line.
                string errorMessage = string.Format(CultureInfo.InvariantCulture, "{0} ({1})", e.Message, e.ErrorCode.ToString("X8", CultureInfo.InvariantCulture));
                errorMessage = errorMessage.Replace("\n", string.Empty);
                errorMessage = errorMessage.Replace("\r", string.Empty);
           
                StatusMessage = errorMessage;
            }

            Tracer.LogExit(retVal);
            return retVal;
        }

        /// <summary>
        /// The five wrappers below only fix the relative name of the per-type display specifier
        /// object. The caller supplies the language container path.
        /// </summary>
        private static void AddComputerDisplaySpecifierSettings(string ldapPathToDisplaySpecifier, int orderNumber, string identifier)
        {
            AddDisplaySpecifierSettings(ldapPathToDisplaySpecifier, orderNumber, identifier, "CN=computer-Display");
        }

        private static void AddUserDisplaySpecifierSettings(string ldapPathToDisplaySpecifier, int orderNumber, string identifier)
        {
            AddDisplaySpecifierSettings(ldapPathToDisplaySpecifier, orderNumber, identifier, "CN=user-Display");
        }

        private static void AddOuDisplaySpecifierSettings(string ldapPathToDisplaySpecifier, int orderNumber, string identifier)
        {
            AddDisplaySpecifierSettings(ldapPathToDisplaySpecifier, orderNumber, identifier, "CN=organizationalUnit-Display");
        }

        private static void AddGroupDisplaySpecifierSettings(string ldapPathToDisplaySpecifier, int orderNumber, string identifier)
        {
            AddDisplaySpecifierSettings(ldapPathToDisplaySpecifier, orderNumber, identifier, "CN=group-Display");
        }

        private static void AddDomainDisplaySpecifierSettings(string ldapPathToDisplaySpecifier, int orderNumber, string identifier)
        {
            AddDisplaySpecifierSettings(ldapPathToDisplaySpecifier, orderNumber, identifier, "CN=domainDNS-Display");
        }


        private static void AddDisplaySpecifierSettings(string ldapPathToDisplaySpecifier, int orderNumber, string identifier, string objectType)
        {
            Tracer.LogEntrance(LogLevels.Verbose, ldapPathToDisplaySpecifier, orderNumber, identifier, objectType);
            var ou = new DirectoryEntry(string.Format(CultureInfo.InvariantCulture, "LDAP://{0},{1}", objectType, ldapPathToDisplaySpecifier)) { UsePropertyCache = false };
            var directoryEntry = ou;
            directoryEntry.Properties["adminContextMenu"].Add(string.Format(CultureInfo.InvariantCulture, "{0},{1}", orderNumber, identifier));
            directoryEntry.CommitChanges();

            Tracer.LogExit(LogLevels.Verbose);
        }

        /// <summary>
        /// Returns the integer before the first comma, so "12,{abc}" gives 12. A value with no
        /// comma makes IndexOf return -1, and Substring then throws. A prefix that is not a number
        /// makes int.Parse throw.
        /// </summary>
        private static int GetOrderNumberFromDisplaySpecifier(string displaySpecifier)
        {
            Tracer.LogEntrance(LogLevels.Verbose, displaySpecifier);
            string numberString = displaySpecifier.Substring(0, displaySpecifier.IndexOf(",", StringComparison.OrdinalIgnoreCase));
            int returnValue = int.Parse(numberString, CultureInfo.InvariantCulture);
            Tracer.LogExit(LogLevels.Verbose, returnValue);
            return returnValue;
        }

        /// <summary>
        /// Returns everything after the first comma, upper-cased with the invariant culture, so
        /// "12,{abc}" gives "{ABC}". With no comma, IndexOf returns -1, the start becomes 0, and
        /// the whole value is returned upper-cased.
        /// </summary>
        private static string GetIdFromDisplaySpecifier(string displaySpecifier)
        {
            Tracer.LogEntrance(LogLevels.Verbose, displaySpecifier);
            String returnValue = displaySpecifier.Substring(displaySpecifier.IndexOf(",", StringComparison.OrdinalIgnoreCase) + 1);
            return Tracer.LogExit(LogLevels.Verbose, returnValue.ToUpperInvariant());
        }

        /// <summary>
        /// Copies every current adminContextMenu value of one display specifier object into a
        /// string array, in the order the collection returns them.
        /// </summary>
        private static string[] GetDisplaySpecifier(string ldapPathToLocalizedContainer, string objectType)
        {
            Tracer.LogEntrance(LogLevels.Verbose);
            DirectoryEntry ou = new DirectoryEntry(string.Format(CultureInfo.InvariantCulture, "LDAP://{0},{1}", objectType, ldapPathToLocalizedContainer));

            string[] returnValue = new string[ou.Properties["adminContextMenu"].Count];
            for (int i = 0; i < ou.Properties["adminContextMenu"].Count; i++)
            {
                returnValue[i] = ou.Properties["adminContextMenu"][i].ToString();
            }

            Tracer.LogExit(LogLevels.Verbose, returnValue);
            return returnValue;
        }

        /// <summary>
        /// Reads configurationNamingContext from RootDSE and puts CN=DisplaySpecifiers in front of
        /// it. The result is the container that holds one child container per language.
        /// </summary>
        private static string GetLdapPathToDisplaySpecifierContainer()
        {
            Tracer.LogEntrance(LogLevels.Verbose);
            DirectoryEntry rootDse = new DirectoryEntry("LDAP://RootDSE");
            string configurationContainer = rootDse.Properties["configurationNamingContext"][0].ToString();
            configurationContainer = "CN=DisplaySpecifiers," + configurationContainer;
            Tracer.LogExit(LogLevels.Verbose, configurationContainer);
            return configurationContainer;
        }

        private static Boolean ComputerDisplaySpecifierIsAlreadySet(string displaySpecifierId, string ldapPathToDisplaySpecifier)
        {
            return DisplaySpecifierIsAlreadySet(displaySpecifierId, ldapPathToDisplaySpecifier, "CN=computer-Display");
        }

        private static bool UserDisplaySpecifierIsAlreadySet(string displaySpecifierId, string ldapPathToDisplaySpecifier)
        {
            return DisplaySpecifierIsAlreadySet(displaySpecifierId, ldapPathToDisplaySpecifier, "CN=user-Display");
        }
        
        private static bool OuDisplaySpecifierIsAlreadySet(string displaySpecifierId, string ldapPathToDisplaySpecifier)
        {
            return DisplaySpecifierIsAlreadySet(displaySpecifierId, ldapPathToDisplaySpecifier, "CN=organizationalUnit-Display");
        }

        private static bool GroupDisplaySpecifierIsAlreadySet(string displaySpecifierId, string ldapPathToDisplaySpecifier)
        {
            return DisplaySpecifierIsAlreadySet(displaySpecifierId, ldapPathToDisplaySpecifier, "CN=group-Display");
        }

        private static bool DomainDisplaySpecifierIsAlreadySet(string displaySpecifierId, string ldapPathToDisplaySpecifier)
        {
            return DisplaySpecifierIsAlreadySet(displaySpecifierId, ldapPathToDisplaySpecifier, "CN=domainDNS-Display");
        }

        /// <summary>
        /// Returns true at the first adminContextMenu value whose identifier part equals
        /// displaySpecifierId, with both sides upper-cased. The order number is ignored, so "5,{x}"
        /// matches "{X}".
        /// </summary>
        private static Boolean DisplaySpecifierIsAlreadySet(string displaySpecifierId, string ldapPathToDisplaySpecifier, string objectType)
        {
            Tracer.LogEntrance(LogLevels.Verbose, displaySpecifierId, ldapPathToDisplaySpecifier, objectType);

            DirectoryEntry ou = new DirectoryEntry(string.Format(CultureInfo.InvariantCulture, "LDAP://{0},{1}", objectType, ldapPathToDisplaySpecifier));
            bool returnValue = false;
            for (int i = 0; i < ou.Properties["adminContextMenu"].Count; i++)
            {
                if (GetIdFromDisplaySpecifier(ou.Properties["adminContextMenu"][i].ToString()) == displaySpecifierId.ToUpperInvariant())
                {
                    returnValue = true;
                    break;
                }
            }

            return Tracer.LogExit(LogLevels.Verbose, returnValue);
        }

        /// <summary>
        /// Returns one more than the highest order number present. For example, "1,{a}", "7,{b}"
        /// and "3,{c}" give 8. An empty array keeps the starting -1 and gives 0. Every value is
        /// parsed, so one malformed value throws.
        /// </summary>
        private static int GetNextAvailableDisplaySpecifierOrderNumber(string[] displaySpecifiers)
        {
            Tracer.LogEntrance(LogLevels.Verbose, displaySpecifiers);
            int orderNumber = -1;

            foreach (string displaySpecifier in displaySpecifiers)
            {
                int specifierOrderNumber = GetOrderNumberFromDisplaySpecifier(displaySpecifier);
                if (specifierOrderNumber > orderNumber)
                {
                    orderNumber = specifierOrderNumber;
                }
            }
            orderNumber++;

            Tracer.LogExit(LogLevels.Verbose, orderNumber);
            return orderNumber;
        }

        private static string[] GetComputerDisplaySpecifier(string ldapPathToLocalizedContainer)
        {
            return GetDisplaySpecifier(ldapPathToLocalizedContainer, "CN=computer-Display");
        }

        private static string[] GetUserDisplaySpecifier(string ldapPathToLocalizedContainer)
        {
            return GetDisplaySpecifier(ldapPathToLocalizedContainer, "CN=user-Display");
        }

        private static string[] GetOuDisplaySpecifier(string ldapPathToLocalizedContainer)
        {
            return GetDisplaySpecifier(ldapPathToLocalizedContainer, "CN=organizationalUnit-Display");
        }

        private static string[] GetGroupDisplaySpecifier(string ldapPathToLocalizedContainer)
        {
            return GetDisplaySpecifier(ldapPathToLocalizedContainer, "CN=group-Display");
        }

        private static string[] GetDomainDisplaySpecifier(string ldapPathToLocalizedContainer)
        {
            return GetDisplaySpecifier(ldapPathToLocalizedContainer, "CN=domainDNS-Display");
        }

        /// <summary>
        /// Returns the Name of each direct child of the DisplaySpecifiers container. Each Name
        /// carries its "CN=" prefix, so joining it with a comma in front of the container path
        /// gives that language's distinguished name.
        /// </summary>
        private static string[] GetAllDisplaySpecifierLanguages()
        {
            Tracer.LogEntrance(LogLevels.Verbose);
            DirectoryEntry dirEntrySrc = new DirectoryEntry("LDAP://" + GetLdapPathToDisplaySpecifierContainer());

            var returnList = new List<string>();
            foreach (DirectoryEntry subEntry in dirEntrySrc.Children)
            {
                returnList.Add(subEntry.Name);
            }

            Tracer.LogExit(LogLevels.Verbose, returnList.ToArray());
            return returnList.ToArray();
        }

        /// <summary>
        /// Checks the five types in a fixed order for each language. The first missing identifier
        /// sets false and breaks out of the loop, which skips that language's progress step. An
        /// exception inside one language is logged and also sets false, but the loop moves on to
        /// the next language; nothing sets the result back to true. With no languages the loop
        /// never runs and the result is true.
        /// </summary>
        private Boolean DisplaySpecifiersInstalled()
        {
            Tracer.LogEntrance(LogLevels.Verbose);
            bool returnValue = true;
            string[] languages = GetAllDisplaySpecifierLanguages();
            // The counter starts at 1, so after the k-th language ProgressValue is k/n; four
            // languages give 0.25, 0.5, 0.75 and 1.0. Both variables are float, so this is not
            // integer division.
            float progressCounter = 1;
            float maxProgress = languages.Length;
            StartProgress();
            string ldapPathToDisplaySpecifier = GetLdapPathToDisplaySpecifierContainer();
            foreach (string language in languages)
            {
                try
                {
                    string languageSpecifierPath = string.Format(
                CultureInfo.InvariantCulture, "{0},{1}", language, ldapPathToDisplaySpecifier);

                    if (!ComputerDisplaySpecifierIsAlreadySet(CaltafenComputerDisplaySpecifier, languageSpecifierPath))
                    {
                        returnValue = false;
                        break;
                    }

                    if (!UserDisplaySpecifierIsAlreadySet(CaltafenUserDisplaySpecifier, languageSpecifierPath))
                    {
                        returnValue = false;
                        break;
                    }

                    if (!OuDisplaySpecifierIsAlreadySet(CaltafenOuDisplaySpecifier, languageSpecifierPath))
                    {
                        returnValue = false;
                        break;
                    }

                    if (!GroupDisplaySpecifierIsAlreadySet(CaltafenGroupDisplaySpecifier, languageSpecifierPath))
                    {
                        returnValue = false;
                        break;
                    }

                    if (!DomainDisplaySpecifierIsAlreadySet(CaltafenDomainDisplaySpecifier, languageSpecifierPath))
                    {
                        returnValue = false;
                        break;
                    }
                }
                catch (Exception exception)
                {
                    Tracer.Log(LogLevels.Verbose, exception);
                    returnValue = false;
                }

                ProgressValue = progressCounter++ / maxProgress;
            }
            
            EndProgress();
            return Tracer.LogExit(LogLevels.Verbose, returnValue);
        }

        /// <summary>
        /// For each language and each type, this reads the current values and then adds the
        /// identifier only if it is missing. The order number is derived from the values read just
        /// before the check. Running it again adds nothing for objects that already carry their
        /// identifier.
        /// </summary>
        private void RegisterDisplaySpecifiers()
        {
            Tracer.LogEntrance();
            string ldapPathToDisplaySpecifier = GetLdapPathToDisplaySpecifierContainer();
            string[] languages = GetAllDisplaySpecifierLanguages();

            float progressCounter = 1;
            float maxProgress = languages.Length;
            StartProgress();

            foreach (string language in languages)
            {  
                try
                {
                    string languageSpecifierPath = string.Format(
                        CultureInfo.InvariantCulture, "{0},{1}", language, ldapPathToDisplaySpecifier);
                    string[] computerSpecifiers = GetComputerDisplaySpecifier(languageSpecifierPath);

                    if (!ComputerDisplaySpecifierIsAlreadySet(CaltafenComputerDisplaySpecifier, languageSpecifierPath))
                    {
                        AddComputerDisplaySpecifierSettings(
                            languageSpecifierPath, GetNextAvailableDisplaySpecifierOrderNumber(computerSpecifiers), CaltafenComputerDisplaySpecifier);
                    }

                    string[] userSpecifiers = GetUserDisplaySpecifier(languageSpecifierPath);
                    if (!UserDisplaySpecifierIsAlreadySet(CaltafenUserDisplaySpecifier, languageSpecifierPath))
                    {
                        AddUserDisplaySpecifierSettings(
                            languageSpecifierPath, GetNextAvailableDisplaySpecifierOrderNumber(userSpecifiers), CaltafenUserDisplaySpecifier);
                    }

                    string[] ouSpecifiers = GetOuDisplaySpecifier(languageSpecifierPath);
                    if (!OuDisplaySpecifierIsAlreadySet(CaltafenOuDisplaySpecifier, languageSpecifierPath))
                    {
                        AddOuDisplaySpecifierSettings(
                            languageSpecifierPath, GetNextAvailableDisplaySpecifierOrderNumber(ouSpecifiers), CaltafenOuDisplaySpecifier);
                    }

                    var groupSpecifiers = GetGroupDisplaySpecifier(languageSpecifierPath);
                    if (!GroupDisplaySpecifierIsAlreadySet(CaltafenGroupDisplaySpecifier, languageSpecifierPath))
                    {
                        AddGroupDisplaySpecifierSettings(
                            languageSpecifierPath, GetNextAvailableDisplaySpecifierOrderNumber(groupSpecifiers), CaltafenGroupDisplaySpecifier);
                    }

                    var domainSpecifiers = GetDomainDisplaySpecifier(languageSpecifierPath);
                    if (!DomainDisplaySpecifierIsAlreadySet(CaltafenDomainDisplaySpecifier, languageSpecifierPath))
                    {
                        AddDomainDisplaySpecifierSettings(
                            languageSpecifierPath, GetNextAvailableDisplaySpecifierOrderNumber(domainSpecifiers), CaltafenDomainDisplaySpecifier);
                    }

                    // Progress advances only after all five types of a language have succeeded.
                    ProgressValue = progressCounter++ / maxProgress;
                }
                catch (Exception exception)
                {
                    Tracer.LogExit(exception);
                    throw;
                }
            }

            EndProgress();
            Tracer.LogExit();
        }
    }
}
