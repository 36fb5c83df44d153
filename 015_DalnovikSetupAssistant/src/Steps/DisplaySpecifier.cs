/*
 * Checks and registers context-menu entries in the Active Directory display specifiers of every
 * language. The container is found from the RootDSE configuration naming context, and each child
 * of it is one language container. For each language, five display-specifier objects (computer,
 * user, organizational unit, group, domain) have their multi-valued adminContextMenu attribute
 * searched for a fixed identifier. VerifyStep reports Success only when all five identifiers are
 * present in every language. ApplyStepAction appends any that are missing as "order,identifier",
 * where order is one more than the highest order already on that object. The per-type wrapper
 * methods differ only in the object name they pass on.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Diagnostics.CodeAnalysis;
using System.Security.Permissions;

using Dalnovik.Diagnostics;
using Dalnovik.Gui;
using Dalnovik.SetupAssistant.ModelEnums;

namespace Dalnovik.SetupAssistant.Steps {
    [DirectoryServicesPermission(SecurityAction.Demand, Unrestricted = true)]
    public partial class DisplaySpecifier : LabelStep {

        /// <summary>
        /// The five identifiers written after the comma in adminContextMenu values. They are
        /// compared after ToUpperInvariant, so the letter case stored in the directory does not
        /// matter.
        /// </summary>
        private const string CaltafenComputerDisplaySpecifier = "{f27de543-395d-4151-8e7d-834f06200ae4}";
        private const string CaltafenDomainDisplaySpecifier = "{f27de543-395d-4151-8e7d-834f06200ae8}";
        private const string CaltafenGroupDisplaySpecifier = "{f27de543-395d-4151-8e7d-834f06200ae7}";
        private const string CaltafenOuDisplaySpecifier = "{f27de543-395d-4151-8e7d-834f06200ae6}";
        private const string CaltafenUserDisplaySpecifier = "{f27de543-395d-4151-8e7d-834f06200ae5}";

        /// <summary>
        /// Holds ErrorText as it stood after construction, so VerifyStep can put it back after a
        /// previous run replaced it with a COM error message.
        /// </summary>
        private string OriginalErrorText {
            get;
            set;
        }

        public DisplaySpecifier(ComponentStep stepInformation, Dictionary<string, string> propertyBag)
            : base(stepInformation, propertyBag) {
            InitializeComponent();
            // Captured after the base constructor and InitializeComponent have run, so it holds
            // whatever default error text they leave.
            OriginalErrorText = ErrorText;
        }

        private static void AddComputerDisplaySpecifierSettings(string ldapPathToDisplaySpecifier, int orderNumber, string identifier) {
            AddDisplaySpecifierSettings(ldapPathToDisplaySpecifier, orderNumber, identifier, "CN=computer-Display");
        }

        private static void AddUserDisplaySpecifierSettings(string ldapPathToDisplaySpecifier, int orderNumber, string identifier) {
            AddDisplaySpecifierSettings(ldapPathToDisplaySpecifier, orderNumber, identifier, "CN=user-Display");
        }

        private static void AddOuDisplaySpecifierSettings(string ldapPathToDisplaySpecifier, int orderNumber, string identifier) {
            AddDisplaySpecifierSettings(ldapPathToDisplaySpecifier, orderNumber, identifier, "CN=organizationalUnit-Display");
        }

        private static void AddGroupDisplaySpecifierSettings(string ldapPathToDisplaySpecifier, int orderNumber, string identifier) {
            AddDisplaySpecifierSettings(ldapPathToDisplaySpecifier, orderNumber, identifier, "CN=group-Display");
        }

        private static void AddDomainDisplaySpecifierSettings(string ldapPathToDisplaySpecifier, int orderNumber, string identifier) {
            AddDisplaySpecifierSettings(ldapPathToDisplaySpecifier, orderNumber, identifier, "CN=domainDNS-Display");
        }


        private static void AddDisplaySpecifierSettings(string ldapPathToDisplaySpecifier, int orderNumber, string identifier, string objectType) {
            Tracer.LogEntrance(ldapPathToDisplaySpecifier, orderNumber, identifier, objectType);

            DirectoryEntry displaySpecifier = new DirectoryEntry(String.Format(System.Globalization.CultureInfo.InvariantCulture, "LDAP://{0},{1}", objectType, ldapPathToDisplaySpecifier));
            // The property cache is turned off before the attribute is changed; CommitChanges
            // below is what writes the added value to the directory.
            displaySpecifier.UsePropertyCache = false;
            displaySpecifier.Properties["adminContextMenu"].Add(String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0},{1}", orderNumber, identifier));
            displaySpecifier.CommitChanges();

            Tracer.LogExit();
        }
        /// <summary>
        /// Parses the text before the first comma as an integer, e.g. "3,{id}" gives 3. A value
        /// with no comma makes IndexOf return -1 and Substring throw, and non-numeric text makes
        /// int.Parse throw; neither is caught here.
        /// </summary>
        private static int GetOrderNumberFromDisplaySpecifier(string displaySpecifier) {
            Tracer.LogEntrance(displaySpecifier);
            string stringOrderNumber = displaySpecifier.Substring(0, displaySpecifier.IndexOf(",", StringComparison.OrdinalIgnoreCase));
            int orderNumber = int.Parse(stringOrderNumber, System.Globalization.CultureInfo.InvariantCulture);
            Tracer.LogExit(orderNumber);
            return orderNumber;
        }

        /// <summary>
        /// Returns everything after the first comma, upper-cased, e.g. "3,{ab}" gives "{AB}". With
        /// no comma, IndexOf gives -1, so the whole value is returned; any further commas stay in
        /// the result.
        /// </summary>
        private static string GetIdFromDisplaySpecifier(string displaySpecifier) {
            Tracer.LogEntrance(displaySpecifier);
            string id = displaySpecifier.Substring(displaySpecifier.IndexOf(",", StringComparison.OrdinalIgnoreCase) + 1);
            Tracer.LogExit(id.ToUpperInvariant());
            return id.ToUpperInvariant();
        }

        /// <summary>
        /// Copies every adminContextMenu value of one display-specifier object into an array; an
        /// object with no values gives an empty array.
        /// </summary>
        private static string[] GetDisplaySpecifier(string ldapPathToLocalizedContainer, string objectType) {
            Tracer.LogEntrance();

            DirectoryEntry displaySpecifier = new DirectoryEntry(String.Format(System.Globalization.CultureInfo.InvariantCulture, "LDAP://{0},{1}", objectType, ldapPathToLocalizedContainer));
            string[] rc = new string[displaySpecifier.Properties["adminContextMenu"].Count];
            for (int i = 0; i < displaySpecifier.Properties["adminContextMenu"].Count; i++) {
                rc[i] = displaySpecifier.Properties["adminContextMenu"][i].ToString();
            }

            Tracer.LogExit(rc);
            return rc;
        }

        private static string GetLdapPathToDisplaySpecifierContainer() {
            Tracer.LogEntrance();
            DirectoryEntry rootDSE = new DirectoryEntry("LDAP://RootDSE");
            string configurationBase = rootDSE.Properties["configurationNamingContext"][0].ToString();
            configurationBase = "CN=DisplaySpecifiers," + configurationBase;
            Tracer.LogExit(configurationBase);
            return configurationBase;
        }

        private static bool ComputerDisplaySpecifierIsAlreadySet(string displaySpecifierId, string ldapPathToDisplaySpecifier) {
            return DisplaySpecifierIsAlreadySet(displaySpecifierId, ldapPathToDisplaySpecifier, "CN=computer-Display");
        }

        private static bool UserDisplaySpecifierIsAlreadySet(string displaySpecifierId, string ldapPathToDisplaySpecifier) {
            return DisplaySpecifierIsAlreadySet(displaySpecifierId, ldapPathToDisplaySpecifier, "CN=user-Display");
        }

        private static bool OuDisplaySpecifierIsAlreadySet(string displaySpecifierId, string ldapPathToDisplaySpecifier) {
            return DisplaySpecifierIsAlreadySet(displaySpecifierId, ldapPathToDisplaySpecifier, "CN=organizationalUnit-Display");
        }

        private static bool GroupDisplaySpecifierIsAlreadySet(string displaySpecifierId, string ldapPathToDisplaySpecifier) {
            return DisplaySpecifierIsAlreadySet(displaySpecifierId, ldapPathToDisplaySpecifier, "CN=group-Display");
        }

        private static bool DomainDisplaySpecifierIsAlreadySet(string displaySpecifierId, string ldapPathToDisplaySpecifier) {
            return DisplaySpecifierIsAlreadySet(displaySpecifierId, ldapPathToDisplaySpecifier, "CN=domainDNS-Display");
        }

        /// <summary>
        /// Scans the values in order and stops at the first one whose identifier part equals the
        /// given identifier. Both sides are upper-cased, so the match ignores case. No values means
        /// false.
        /// </summary>
        private static bool DisplaySpecifierIsAlreadySet(string displaySpecifierId, string ldapPathToDisplaySpecifier, string objectType) {
            Tracer.LogEntrance(displaySpecifierId, ldapPathToDisplaySpecifier, objectType);

            DirectoryEntry displaySpecifier = new DirectoryEntry(string.Format(System.Globalization.CultureInfo.InvariantCulture, "LDAP://{0},{1}", objectType, ldapPathToDisplaySpecifier));
            bool rc = false;
            for (int i = 0; i < displaySpecifier.Properties["adminContextMenu"].Count; i++) {
                if (GetIdFromDisplaySpecifier(displaySpecifier.Properties["adminContextMenu"][i].ToString()) == displaySpecifierId.ToUpperInvariant()) {
                    rc = true;
                    break;
                }
            }

            Tracer.LogExit(rc);
            return rc;
        }


        /// <summary>
        /// Starts at -1 so an empty array yields 0. For values "1,a", "5,b", "2,c" the maximum is 5
        /// and 6 is returned. Duplicate numbers do not matter, because only the maximum is used.
        /// </summary>
        private static int GetNextAvailableDisplaySpecifierOrderNumber(string[] displaySpecifiers) {
            Tracer.LogEntrance(displaySpecifiers);

            int max = -1;
            foreach (string displaySpecifier in displaySpecifiers) {
                int number = GetOrderNumberFromDisplaySpecifier(displaySpecifier);
                if (number > max) {
                    max = number;
                }
            }
            max++;

            Tracer.LogExit(max);
            return max;
        }

        private static string[] GetComputerDisplaySpecifier(string ldapPathToLocalizedContainer) {
            return GetDisplaySpecifier(ldapPathToLocalizedContainer, "CN=computer-Display");
        }

        private static string[] GetUserDisplaySpecifier(string ldapPathToLocalizedContainer) {
            return GetDisplaySpecifier(ldapPathToLocalizedContainer, "CN=user-Display");
        }

        private static string[] GetOuDisplaySpecifier(string ldapPathToLocalizedContainer) {
            return GetDisplaySpecifier(ldapPathToLocalizedContainer, "CN=organizationalUnit-Display");
        }

        private static string[] GetGroupDisplaySpecifier(string ldapPathToLocalizedContainer) {
            return GetDisplaySpecifier(ldapPathToLocalizedContainer, "CN=group-Display");
        }

        private static string[] GetDomainDisplaySpecifier(string ldapPathToLocalizedContainer) {
            return GetDisplaySpecifier(ldapPathToLocalizedContainer, "CN=domainDNS-Display");
        }

        /// <summary>
        /// Returns the relative name of each child of the display-specifier container, for example
        /// "CN=&lt;language&gt;". Callers join each name with the container path to address one
        /// localized container.
        /// </summary>
        private static string[] GetAllDisplaySpecifierLanguages() {
            Tracer.LogEntrance();
            DirectoryEntry rootDSE = new DirectoryEntry("LDAP://" + GetLdapPathToDisplaySpecifierContainer());

            List<string> rc = new List<string>();
            foreach (DirectoryEntry child in rootDSE.Children) {
                rc.Add(child.Name);
            }

            Tracer.LogExit(rc.ToArray());
            return rc.ToArray();
        }

        /// <summary>
        /// Starts from Error and moves to Success only if every language has all five entries. Any
        /// other outcome, including a caught COM failure, leaves Error.
        /// </summary>
        public override void VerifyStep() {
            Tracer.LogEntrance();

            StepState newState = StepState.Error;

            // Restore error message to default text.
            ErrorText = OriginalErrorText;

            try {
                if (DisplaySpecifiersInstalled()) {
                    newState = StepState.Success;
                }
            } catch (System.Runtime.InteropServices.COMException e) {
                // Shows the COM error message together with its HRESULT as eight hex digits; a
                // negative code prints in two's complement, e.g. -1 becomes "FFFFFFFF".
                string errorMessage = String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} ({1})", e.Message, e.ErrorCode.ToString("X8", System.Globalization.CultureInfo.InvariantCulture));
                // Remove potential newlines
                errorMessage = errorMessage.Replace("\n", String.Empty);
                // Carriage returns are removed separately from line feeds, so a "\r\n" pair
                // disappears completely and the message stays on one line.
                errorMessage = errorMessage.Replace("\r", String.Empty);
                ErrorText = errorMessage;
            }

            StepState = newState;
            Tracer.LogExit();
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public override void ApplyStepAction() {
            Tracer.LogEntrance();

            StepState newState = StepState.Error;
            try {
                RegisterDisplaySpecifiers();
                newState = StepState.Success;
            } catch (Exception e) {
                ErrorDialog.DisplayError(e);
            }

            StepState = newState;
            Tracer.LogExit();
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private bool DisplaySpecifiersInstalled() {
            Tracer.LogEntrance();

            bool result = true;
            string[] languages = GetAllDisplaySpecifierLanguages();
            // Progress counts languages, one step per language container.
            StartProgress(languages.Length);
            string ldapPathToDisplaySpecifier = GetLdapPathToDisplaySpecifierContainer();

            foreach (string language in languages) {
                try {
                    string ldapPathToLocalizedContainer = String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0},{1}", language, ldapPathToDisplaySpecifier);
                    if (!ComputerDisplaySpecifierIsAlreadySet(CaltafenComputerDisplaySpecifier, ldapPathToLocalizedContainer)) {
                        result = false;
                        break;
                    }
                    if (!UserDisplaySpecifierIsAlreadySet(CaltafenUserDisplaySpecifier, ldapPathToLocalizedContainer)) {
                        result = false;
                        break;
                    }
                    if (!OuDisplaySpecifierIsAlreadySet(CaltafenOuDisplaySpecifier, ldapPathToLocalizedContainer)) {
                        result = false;
                        break;
                    }
                    if (!GroupDisplaySpecifierIsAlreadySet(CaltafenGroupDisplaySpecifier, ldapPathToLocalizedContainer)) {
                        result = false;
                        break;
                    }
                    if (!DomainDisplaySpecifierIsAlreadySet(CaltafenDomainDisplaySpecifier, ldapPathToLocalizedContainer)) {
                        result = false;
                        break;
                    }
                } catch (Exception e) {
                    Tracer.Log(e);
                    result = false;
                }
                IncreaseProgress();
            }
            EndProgress();

            Tracer.LogExit(result);
            return result;
        }

        /// <summary>
        /// Handles each language container in turn. For each of the five object types it reads the
        /// current values, skips the type if the identifier is already there, and otherwise appends
        /// the identifier with the next free order number. Because of these checks, running it
        /// again adds nothing twice.
        /// </summary>
        private void RegisterDisplaySpecifiers() {
            Tracer.LogEntrance();

            string ldapPathToDisplaySpecifier = GetLdapPathToDisplaySpecifierContainer();
            string[] languages = GetAllDisplaySpecifierLanguages();
            StartProgress(languages.Length);
            foreach (string language in languages) {
                try {
                    string ldapPathToLocalizedContainer = String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0},{1}", language, ldapPathToDisplaySpecifier);

                    // The existing values are read before the check, so the order number comes
                    // from the values as they stood before this type was changed in this language.
                    string[] computerDisplaySpecifier = GetComputerDisplaySpecifier(ldapPathToLocalizedContainer);
                    if (!ComputerDisplaySpecifierIsAlreadySet(CaltafenComputerDisplaySpecifier, ldapPathToLocalizedContainer)) {
                        AddComputerDisplaySpecifierSettings(ldapPathToLocalizedContainer, GetNextAvailableDisplaySpecifierOrderNumber(computerDisplaySpecifier), CaltafenComputerDisplaySpecifier);
                    }

                    string[] userDisplaySpecifier = GetUserDisplaySpecifier(ldapPathToLocalizedContainer);
                    if (!UserDisplaySpecifierIsAlreadySet(CaltafenUserDisplaySpecifier, ldapPathToLocalizedContainer)) {
                        AddUserDisplaySpecifierSettings(ldapPathToLocalizedContainer, GetNextAvailableDisplaySpecifierOrderNumber(userDisplaySpecifier), CaltafenUserDisplaySpecifier);
                    }

                    string[] ouDisplaySpecifier = GetOuDisplaySpecifier(ldapPathToLocalizedContainer);
                    if (!OuDisplaySpecifierIsAlreadySet(CaltafenOuDisplaySpecifier, ldapPathToLocalizedContainer)) {
                        AddOuDisplaySpecifierSettings(ldapPathToLocalizedContainer, GetNextAvailableDisplaySpecifierOrderNumber(ouDisplaySpecifier), CaltafenOuDisplaySpecifier);
                    }

                    string[] groupDisplaySpecifier = GetGroupDisplaySpecifier(ldapPathToLocalizedContainer);
                    if (!GroupDisplaySpecifierIsAlreadySet(CaltafenGroupDisplaySpecifier, ldapPathToLocalizedContainer)) {
                        AddGroupDisplaySpecifierSettings(ldapPathToLocalizedContainer, GetNextAvailableDisplaySpecifierOrderNumber(groupDisplaySpecifier), CaltafenGroupDisplaySpecifier);
                    }

                    string[] domainDisplaySpecifier = GetDomainDisplaySpecifier(ldapPathToLocalizedContainer);
                    if (!DomainDisplaySpecifierIsAlreadySet(CaltafenDomainDisplaySpecifier, ldapPathToLocalizedContainer)) {
                        AddDomainDisplaySpecifierSettings(ldapPathToLocalizedContainer, GetNextAvailableDisplaySpecifierOrderNumber(domainDisplaySpecifier), CaltafenDomainDisplaySpecifier);
                    }

                    // Progress moves only after all five types of a language are done. On an
                    // exception it is logged and rethrown, which ends the loop before EndProgress.
                    IncreaseProgress();
                } catch (Exception e) {
                    Tracer.LogExit(e);
                    throw;
                }
            }
            EndProgress();

            Tracer.LogExit();
        }
    }
}
