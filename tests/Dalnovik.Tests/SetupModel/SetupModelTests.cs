/*
 * Exercises the setup assistant's model against the product file it ships and against small
 * product files written to temporary folders. ProductParser turns product XML into components,
 * groups and typed step objects, and the tests then validate and execute those steps. Steps get
 * their input through the static VMServices.UserIOManager, which the tests replace with
 * AnsweringIOManager so a lambda answers each step's dialog. That slot is shared, and several
 * tests write the same registry keys, so the tests run one at a time in one xUnit collection. The
 * remaining tests cover the SMTP registry persister, choosing the licence class and the MDT
 * task-sequence updater.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;
using Dalnovik.Diagnostics;
using Dalnovik.Email;
using Dalnovik.Security.License;
using Dalnovik.SetupAssistant;
using Dalnovik.SetupAssistant.Model;
using Dalnovik.SetupAssistant.Model.Steps;
using Dalnovik.SetupAssistant.ModelEnums;
using Dalnovik.SetupAssistant.ViewModel;
using Microsoft.Win32;
using Xunit;

namespace Dalnovik.Tests.SetupModel
{
    using Settings = Dalnovik.SetupAssistant.Model.Settings;

    /// <summary>
    /// The Setup Assistant's model on the product it ships. One class: the tests share VMServices'
    /// IO manager and the registry keys of the product's steps.
    /// </summary>
    [Collection("SetupAssistant")]
    public class SetupModelTests
    {
        /// <summary>
        /// Prefix of the client component's step paths; a test appends the step Id to it, so
        /// GetStep receives the full path, for example this prefix plus ClientFiles.
        /// </summary>
        private const string Client = "CaltafenSelfServicePortal/Client/Share/";
        /// <summary>
        /// HKLM key the mail step saves to and RegistrySmtpSettingsPersister reads from; the mail
        /// tests clear or overwrite it, so they must not overlap.
        /// </summary>
        private const string MailKey = @"SOFTWARE\DalnoVik\Caltafen Password Reset\Server\Mail";

        /// <summary>
        /// Each call parses the file again, so licence values saved to the registry just before it
        /// are read (see the licence test).
        /// </summary>
        private static Product ParseShippedProduct()
        {
            return ProductParser.Parse(Path.Combine(Settings.ProductsRootFolder, "CaltafenSelfServicePortal", "CaltafenSelfServicePortal.xml"));
        }

        /// <summary>
        /// Wraps the given step XML in a minimal product with one component and one section, both
        /// marked as needing no licence; the steps then sit at Components[0].Groups[0].Steps.
        /// </summary>
        private static Product ParseProduct(TestFolder folder, string steps)
        {
            var file = folder.File("Test.xml");
            File.WriteAllText(file, "<Product Id='Test' LicenseRequired='false'><Component Id='Main' LicenseRequired='false'><Section Id='Steps'>" + steps + "</Section></Component></Product>");
            return ProductParser.Parse(file);
        }

        [Fact]
        public void TheShippedProductParsesIntoItsComponentsSectionsAndSteps()
        {
            var product = ParseShippedProduct();

            Assert.Equal("Caltafen Self Service Portal", product.DisplayName);
            Assert.True(product.RequiresLicense);
            // Components come out in the order of the file, and later tests rely on index 1 being
            // the client component.
            Assert.Equal(new[] { "CaltafenSelfServicePortal/Notifications", "CaltafenSelfServicePortal/Client", "CaltafenSelfServicePortal/ClientDownload", "CaltafenSelfServicePortal/Server" }, product.Components.Select(component => component.Id));
            // The introduction keeps the line breaks of its XML text.
            Assert.Contains(Environment.NewLine, product.Components[0].Introduction);
            // The first two components together hold exactly these five steps in this order, so
            // each step element becomes its own class in document order.
            Assert.Equal(new[] { typeof(DotNetFrameworkInstalledCommand), typeof(SPRNotificationSettingsCommand), typeof(SPRHelpdeskNotificationSettingsCommand), typeof(SelectShareCommand), typeof(CopyFilesCommand) },
                product.Components.Take(2).SelectMany(component => component.Groups).SelectMany(group => group.Steps).Select(step => step.GetType()));
            // ClientFiles is the last step; it depends on ClientShare (revalidated when
            // ClientShare succeeds), executes ClientShare before itself, has one output property
            // named Share, and keeps its raw File elements as custom properties.
            var files = product.Components[1].GetStep(Client + "ClientFiles");
            Assert.True(files.IsFinalStep);
            Assert.Equal(Client + "ClientShare", files.DependsOn.Single(dependsOn => dependsOn.ValidateOnSuccess).StepPath);
            Assert.True(files.ExecuteStep.Single(execute => execute.StepPath == Client + "ClientShare").ExecuteBefore);
            Assert.Equal("Share", files.OutputProperties.Single().PropertyName);
            Assert.Contains("<File Path=", files.CustomProperties);
        }

        /// <summary>
        /// Mono lacks what three step classes call when they are made: the computer's domain (FindSpn and the
        /// sentinel) and the system folder (the machine.config updater). Their products are parsed without them.
        /// </summary>
        [Fact]
        public void EveryShippedProductParsesWithItsPlaceInTheOrderAndEveryStepClassIsNamedByOne()
        {
            // GetStepCommandClass is private and static, so it is reached by reflection; it maps a
            // StepType to a ConstructorInfo, whose DeclaringType is the step class.
            var getStepClass = typeof(ProductParser).GetMethod("GetStepCommandClass", BindingFlags.NonPublic | BindingFlags.Static);
            // A Type attribute that is no StepType member makes Enum.Parse throw, which fails the
            // test for that file.
            Func<XElement, Type> stepClass = step => ((ConstructorInfo)getStepClass.Invoke(null, new[] { Enum.Parse(typeof(StepType), step.Attribute("Type").Value) })).DeclaringType;
            // As the summary says, these steps' constructors need what Mono lacks, so their
            // elements are cut from the copy before parsing.
            var notOnMono = new[] { "FindSpn", "SPPSentinelInstallation", "UpdateMachineConfigPerfCounterSize" };
            var order = SetupAssistantSettings.Parse(Path.Combine(Settings.ApplicationRootFolder, "SetupAssistantSettings.xml")).ProductOrder;
            var named = new HashSet<Type>();
            using (var folder = new TestFolder())
            {
                foreach (var file in Directory.GetFiles(Settings.ProductsRootFolder, "*.xml", SearchOption.AllDirectories))
                {
                    var xml = XDocument.Load(file);
                    // Steps are grandchildren of Component: Component, then Section, then Step.
                    var steps = xml.Root.Elements("Component").Elements().Elements().ToList();
                    // Classes are collected before the Mono-only steps are removed, so those
                    // classes still count as named.
                    named.UnionWith(steps.Select(stepClass));
                    // Remove detaches these elements from the loaded document, so the save below
                    // writes the trimmed product.
                    steps.Where(step => notOnMono.Contains(step.Attribute("Type").Value)).Remove();
                    var copy = folder.File(Path.GetFileName(file));
                    xml.Save(copy);

                    var product = ProductParser.Parse(copy);

                    // The parsed steps must match the remaining elements one for one, by class and
                    // in order.
                    Assert.Equal(xml.Root.Elements("Component").Elements().Elements().Select(stepClass),
                        product.Components.SelectMany(component => component.Groups).SelectMany(group => group.Steps).Select(step => step.GetType()));
                    // Every product's Id must appear among the ProductOrder entries of the
                    // assistant settings.
                    Assert.Contains(order, productOrder => productOrder.Name == product.Id);
                }
            }

            // Except leaves every attributed step class that no product file names; there must be
            // none.
            Assert.Empty(typeof(StepBase).Assembly.GetTypes().Where(type => type.IsDefined(typeof(StepCommandAttribute), false)).Except(named));
        }

        [Fact]
        public void EveryStepClassHasItsOwnTypeAndTheConstructorTheParserCalls()
        {
            var stepClasses = typeof(StepBase).Assembly.GetTypes().Where(type => type.IsDefined(typeof(StepCommandAttribute), false)).ToList();

            // Assert.Subset takes the superset first: these three classes must be among the
            // attributed ones.
            Assert.Subset(new HashSet<Type>(stepClasses), new HashSet<Type> { typeof(InstallUpdateCommand), typeof(HttpServerReservationCommand), typeof(SPRNotificationSettingsCommand) });
            // Each class needs a constructor taking (Component, string), which is what the parser
            // invokes.
            Assert.All(stepClasses, type => Assert.NotNull(type.GetConstructor(new[] { typeof(Component), typeof(string) })));
            // No two classes may share a StepType: the number of distinct StepTypes must equal the
            // number of classes.
            Assert.Equal(stepClasses.Count, stepClasses.Select(type => ((StepCommandAttribute)type.GetCustomAttributes(typeof(StepCommandAttribute), false)[0]).StepType).Distinct().Count());
        }

        /// <summary>
        /// An unknown Type string and a known StepType with no class behind it both stop the parse,
        /// each with its own message.
        /// </summary>
        [Theory]
        [InlineData("NoSuchStep", "not a known setup assistant step")]
        [InlineData("InstallMsi", "no class registered")]
        public void AStepTypeWithoutAClassStopsTheParse(string type, string message)
        {
            using (var folder = new TestFolder())
            {
                var exception = Assert.Throws<XmlException>(() => ParseProduct(folder, "<Step Type='" + type + "' Id='Step' />"));
                Assert.Contains(message, exception.Message);
            }
        }

        [Fact]
        public void CommentsBeforeTheFirstSectionAndStepAreSkipped()
        {
            using (var folder = new TestFolder())
            {
                var file = folder.File("Commented.xml");
                // The comments stand where the parser expects the first Section and the first
                // Step; neither may become a group or a step.
                File.WriteAllText(file, "<Product Id='Test' LicenseRequired='false'><Component Id='Main' LicenseRequired='false'><!-- sections -->" +
                    "<Section Id='Steps'><!-- steps --><Step Type='DotNetFrameworkInstalled' Id='Framework' /></Section></Component></Product>");

                var group = Assert.Single(ProductParser.Parse(file).Components[0].Groups);

                Assert.Equal("Steps", group.Id);
                Assert.IsType<DotNetFrameworkInstalledCommand>(Assert.Single(group.Steps));
            }
        }

        [Fact]
        public void AStepUnlocksWhenTheStepItDependsOnSucceedsAndTakesItsOutput()
        {
            var client = ParseShippedProduct().Components[1];
            var share = (SelectShareCommand)client.GetStep(Client + "ClientShare");
            var files = client.GetStep(Client + "ClientFiles");

            // Validating before a share is chosen leaves ClientShare needing attention and
            // ClientFiles locked.
            client.ValidateSteps();

            Assert.Equal(StepState.RequiresAttention, share.StepState);
            Assert.False(files.CommandExecutionAllowed);
            using (var folder = new TestFolder())
            {
                // Choosing a folder and revalidating the share unlocks ClientFiles, passes the
                // folder into its TargetPath input and keeps the share visible.
                share.Share = folder.Path;
                share.ValidateStep();

                Assert.Equal("The client files go to " + folder.Path + ".", share.StatusMessage);
                Assert.True(files.CommandExecutionAllowed);
                Assert.Equal(folder.Path, files.InputProperties["TargetPath"]);
                Assert.True(share.StepVisible);
            }
        }

        [Fact]
        public void CopyingTheClientFilesRunsTheShareStepFirstAndHidesItOnSuccess()
        {
            var client = ParseShippedProduct().Components[1];
            var share = client.GetStep(Client + "ClientShare");
            var files = client.GetStep(Client + "ClientFiles");
            using (var folder = new TestFolder())
            {
                // The answer fills in the share when a step asks for input; the cast assumes the
                // step asking is ClientShare.
                VMServices.UserIOManager = new AnsweringIOManager(step => { ((SelectShareCommand)step).Share = folder.Path; return true; });
                client.ValidateSteps();
                var executed = new List<StepState>();
                // Collects the state of every StepExecuted event from ClientFiles; exactly one
                // Completed is expected.
                files.StepExecuted += (sender, e) => executed.Add(e.StepState);

                // Because ClientShare runs first (ExecuteBefore), it asks the manager for the
                // folder, and ClientFiles then copies into it; ReadMe.txt is one of the files
                // copied.
                files.ExecuteCommand();

                Assert.True(File.Exists(folder.File("ReadMe.txt")));
                Assert.Equal(StepState.Completed, Assert.Single(executed));
                Assert.Equal("The client files are in " + folder.Path + ".", files.StatusMessage);
                // Once the run succeeds, ClientShare is hidden, unlike after the plain validation
                // in the previous test.
                Assert.False(share.StepVisible);
            }
        }

        [Fact]
        public void AFailingCheckOrActionLeavesTheStepInErrorWithItsReason()
        {
            using (var folder = new TestFolder())
            {
                // A framework check whose MaxOsVersion names no OS family, and a copy of a file
                // that does not exist, with the copy's TargetPath output set directly in the XML.
                var product = ParseProduct(folder,
                    "<Step Type='DotNetFrameworkInstalled' Id='Framework' MaxOsVersion='Windows1' />" +
                    "<Step Type='CopyFiles' Id='Copy' ErrorText='Copying failed.'><Output><Property Id='TargetPath' Value='" + folder.Path + "' /></Output>" +
                    "<CustomProperties><File Path='missing.txt' /></CustomProperties></Step>");
                var steps = product.Components[0].Groups[0].Steps;
                var executed = new List<StepState>();
                steps[1].StepExecuted += (sender, e) => executed.Add(e.StepState);

                steps[0].ValidateStep();
                steps[1].ValidateStep();

                Assert.Equal(StepState.Error, steps[0].StepState);
                Assert.Contains("'Windows1' is not a valid operating system family", steps[0].StatusMessage);
                // The copy step validates without error; it fails only when executed.
                Assert.Equal(StepState.RequiresAttention, steps[1].StepState);
                // The exception still reaches the caller after the step has set Error, its
                // ErrorText as the status and one StepExecuted event.
                Assert.Throws<FileNotFoundException>(() => steps[1].ExecuteCommand());
                Assert.Equal(StepState.Error, steps[1].StepState);
                Assert.Equal("Copying failed.", steps[1].StatusMessage);
                Assert.Equal(StepState.Error, Assert.Single(executed));
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void TheMailStepSavesOnlyTheSettingsItIsGiven(bool given)
        {
            // Starts with no mail key, so a cancelled run has nothing to read back; the false
            // argument keeps the delete from throwing when the key is absent.
            Registry.LocalMachine.DeleteSubKeyTree(MailKey, false);
            var mail = ParseShippedProduct().Components[0].GetStep("CaltafenSelfServicePortal/Notifications/Mail/MailSettings");
            // With given true, the dialog fills in server, sender, display name, recipient and
            // port 587 and reports OK; with false it reports cancel and changes nothing.
            VMServices.UserIOManager = new AnsweringIOManager(step =>
            {
                if (given)
                    ((SPRNotificationSettingsCommand)step).UpdateInput(new SmtpConfigurationWithSenderAndRecipient("mail.test.local", "portal@test.local", "Portal", "helpdesk@test.local", 587));
                return given;
            });

            mail.ValidateStep();
            // Validation alone leaves the mail step needing attention until it is executed.
            Assert.Equal(StepState.RequiresAttention, mail.StepState);
            // Executing asks the manager; only an accepted dialog saves and moves the step to
            // Success, while a cancelled one saves nothing and the status still asks for the
            // settings.
            mail.ExecuteCommand();

            var saved = new RegistrySmtpSettingsPersister(MailKey).LoadSmtpSettingsWithRecipient();
            Assert.Equal(given ? "helpdesk@test.local" : null, saved.RecipientAddress);
            Assert.Equal(given ? StepState.Success : StepState.RequiresAttention, mail.StepState);
            Assert.Equal(given ? "Notifications are sent through mail.test.local to helpdesk@test.local." : "Set the mail server and the addresses of the notifications.", mail.StatusMessage);
        }

        [Fact]
        public void TheMailStepSavesNoCredentialsWhenTheDialogSwitchesThemOff()
        {
            var persister = new RegistrySmtpSettingsPersister(MailKey);
            // Seeds the key with credentials, using the eight-argument form: TLS flag, user name
            // and password follow the port.
            persister.SaveSmtpSettings(new SmtpConfigurationWithSenderAndRecipient("mail.test.local", "portal@test.local", "Portal", "helpdesk@test.local", 587, false, "mailer", "secret"));
            var mail = ParseShippedProduct().Components[0].GetStep("CaltafenSelfServicePortal/Notifications/Mail/MailSettings");
            VMServices.UserIOManager = new AnsweringIOManager(step =>
            {
                ((SPRNotificationSettingsCommand)step).UpdateInput(new SmtpConfigurationWithSenderAndRecipient("mail.test.local", "portal@test.local", "Portal", "helpdesk@test.local", 587));
                return true;
            });

            mail.ExecuteCommand();

            // Saving the new input drops the stored user name rather than keeping it.
            Assert.Null(persister.LoadSmtpSettingsWithRecipient().UserName);
        }

        [Fact]
        public void TheDatabaseStepInstallsTheProductsDatabaseOnTheInstanceChosenBeforeIt()
        {
            var server = ParseShippedProduct().Components.Single(component => component.Id == "CaltafenSelfServicePortal/Server");
            var database = server.GetStep("CaltafenSelfServicePortal/Server/Database/Database");
            // The answer sets the DatabaseInstance input directly, without a dialog.
            VMServices.UserIOManager = new AnsweringIOManager(step => { step.InputProperties["DatabaseInstance"] = @"SQL1\PORTAL"; return true; });
            using (var folder = new TestFolder())
            {
                var trace = folder.File("trace.log");
                // Tracing goes to a file in the test folder, so the installer's call can be read
                // back after it fails.
                Tracer.InitializeTracing(true, trace, true);
                try
                {
                    // SMO cannot connect on Mono: the installer fails at its first look at the server, and the step shows why.
                    var error = Assert.ThrowsAny<Exception>(() => database.ExecuteCommand());

                    // The step records Error, and its status is the exception's own message.
                    Assert.Equal((StepState.Error, error.Message), (database.StepState, database.StatusMessage));
                }
                finally
                {
                    // The failed calls leave their indentation behind.
                    Tracer.ClearIndentation();
                    Tracer.Enabled = false;
                }

                // The traced call shows the instance from the answer and the database name
                // SelfServicePortal.
                Assert.Contains(@"Services.Install (SQL1\PORTAL, SelfServicePortal, None, ", File.ReadAllText(trace, Tracer.Encoding));
            }
        }

        [Fact]
        public void TheSmtpPersisterReadsBackWhatItSavedAndDropsOldCredentials()
        {
            // A key of its own under the tests' root, so this test leaves the mail key alone.
            var persister = new RegistrySmtpSettingsPersister(@"SOFTWARE\DalnovikTests\SetupModel\Smtp");
            persister.SaveSmtpSettings(new SmtpConfigurationWithSenderAndRecipient("mail.test.local", "portal@test.local", "Portal", "helpdesk@test.local", 587, true, "mailer", "secret"));

            var saved = persister.LoadSmtpSettingsWithRecipient();
            Assert.Equal(new object[] { "mail.test.local", 587, true, "mailer", "secret", "portal@test.local", "Portal", "helpdesk@test.local" },
                new object[] { saved.ServerName, saved.PortNumber, saved.UseTLS, saved.UserName, saved.Password, saved.SenderAddress, saved.SenderDisplayName, saved.RecipientAddress });

            // After a sender-only configuration is saved, the recipient form loads with no server
            // name, while the plain form gives the new server with port 25, no TLS and no user, so
            // the earlier port, TLS and credentials are gone.
            persister.SaveSmtpSettings(new SmtpConfigurationWithSender("relay.test.local", "portal@test.local", "Portal"));
            saved = persister.LoadSmtpSettingsWithRecipient();
            var withSender = persister.LoadSmtpSettings();
            Assert.Null(saved.ServerName);
            Assert.Equal(new object[] { "relay.test.local", 25, false, null }, new object[] { withSender.ServerName, withSender.PortNumber, withSender.UseTLS, withSender.UserName });
        }

        [Fact]
        public void SettingsUnderTheirOlderNamesAndAsTextAreReadToo()
        {
            const string key = @"SOFTWARE\DalnovikTests\SetupModel\SmtpLegacy";
            // Every value is written as text, some under older names (SmtpServerName, Port, From);
            // the loader must map the names and parse 2525 and True.
            using (var values = Registry.LocalMachine.CreateSubKey(key))
            {
                values.SetValue("SmtpServerName", "legacy.test.local");
                values.SetValue("Port", "2525");
                values.SetValue("UseTLS", "True");
                values.SetValue("From", "portal@test.local");
            }

            var saved = new RegistrySmtpSettingsPersister(key).LoadSmtpSettings();

            Assert.Equal(new object[] { "legacy.test.local", 2525, true, "portal@test.local" }, new object[] { saved.ServerName, saved.PortNumber, saved.UseTLS, saved.SenderAddress });
        }

        [Fact]
        public void TheShippedProductTakesItsLicenceClassWhichAWrongKeyDoesNotPass()
        {
            // With empty properties saved under the product's display name, the licence reads as
            // missing.
            new RegistryLicensePersistence().SaveProperties("Caltafen Self Service Portal", string.Empty, new Dictionary<string, string>());
            var license = ParseShippedProduct().License;
            Assert.Equal("SetupLegacyLicenseInfo", license.GetType().Name);
            Assert.True(license.IsMissing);

            // With a customer name but a key that does not pass, the name is still read back while
            // the licence stays missing and the product invalid.
            new RegistryLicensePersistence().SaveProperties("Caltafen Self Service Portal", string.Empty, new Dictionary<string, string>
            {
                { "CustomerName", "Contoso" }, { "LicenseKey", "AAAA-BBBB-CCCC-DDDD-EEEE" }, { "LicenseType", "Full" }, { "NumberOfSeats", "50" }
            });
            var product = ParseShippedProduct();

            Assert.Equal("Contoso", product.License.CustomerName);
            Assert.True(product.License.IsMissing);
            Assert.False(product.HasValidLicense);
        }

        /// <summary>
        /// No licence needed gives FreeSetupLicenseInfo and counts as valid; a root with customer,
        /// type and ValidTo gives a valid trial; a root holding only LicenseType gives a missing,
        /// invalid licence.
        /// </summary>
        [Theory]
        [InlineData("LicenseRequired='false'", "FreeSetupLicenseInfo", true, false)]
        [InlineData("LicenseRoot='HKEY_LOCAL_MACHINE\\SOFTWARE\\DalnovikTests\\SetupModel\\License'", "SetupLicenseInfo", true, true)]
        [InlineData("LicenseRoot='HKEY_LOCAL_MACHINE\\SOFTWARE\\DalnovikTests\\SetupModel\\NoLicense'", "SetupLicenseInfo", false, false)]
        public void AProductWithoutALicenceClassTakesItsLicenceFromItsLicenceRoot(string licenseAttribute, string licenseInfo, bool valid, bool trial)
        {
            using (var values = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\DalnovikTests\SetupModel\License"))
            {
                values.SetValue("CustomerName", "Contoso");
                values.SetValue("LicenseType", "Trial");
                // ValidTo holds year, month and day digits, which must parse to the DateTime the
                // last assert builds.
                values.SetValue("ValidTo", "20300131");
            }

            using (var values = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\DalnovikTests\SetupModel\NoLicense"))
            {
                values.SetValue("LicenseType", "Trial");
            }

            using (var folder = new TestFolder())
            {
                var file = folder.File("Licensed.xml");
                // The product has no components; only the licence attribute varies between cases.
                File.WriteAllText(file, "<Product Id='Licensed' " + licenseAttribute + " />");
                var product = ProductParser.Parse(file);

                Assert.Equal(licenseInfo, product.License.GetType().Name);
                Assert.Equal(valid, product.HasValidLicense);
                Assert.Equal(!valid, product.License.IsMissing);
                // Because of the && chain, the trial checks apply only when the licence is valid;
                // otherwise the left side is false, which matches trial false.
                Assert.Equal(trial, valid && product.License.IsTrial && product.License.TrialValidTo == new DateTime(2030, 1, 31));
            }
        }

        [Fact]
        public void TheMdtUpdatePatchesTheProductsTaskSequencesOnce()
        {
            // MDT condition on the Phase variable; the format argument fills in each group's
            // phase.
            const string phase = "<condition><expression><variable name='Variable'>Phase</variable><variable name='Value'>{0}</variable></expression></condition>";
            using (var folder = new TestFolder())
            {
                Directory.CreateDirectory(Path.Combine(folder.Path, "Control", "WIN10"));
                // TaskSequences.xml lists one sequence, WIN10, with the product's client template,
                // whose ts.xml sits in Control/WIN10.
                File.WriteAllText(Path.Combine(folder.Path, "Control", "TaskSequences.xml"),
                    "<tss><ts guid='{6C1B5B2E-0F3D-4C55-9C2A-3A1E2B4C5D6E}'><ID>WIN10</ID><Name>Windows 10</Name><TaskSequenceTemplate>CaltafenClient.xml</TaskSequenceTemplate></ts></tss>");
                var taskSequence = Path.Combine(folder.Path, "Control", "WIN10", "ts.xml");
                // A preinstall group holding a nested refresh-only group and an AUTO
                // driver-injection step, and a state-restore group with a disabled Windows Update
                // step.
                File.WriteAllText(taskSequence, "<sequence>" +
                    "<group name='Preinstall'>" + string.Format(phase, "PREINSTALL") +
                    "<group name='Refresh only'>" + string.Format(phase, "REFRESH") + "<step name='Capture User State' /></group>" +
                    "<step type='BDD_InjectDrivers' name='Inject Drivers'><defaultVarList><variable name='DriverInjectionMode' property='DriverInjectionMode'>AUTO</variable></defaultVarList></step></group>" +
                    "<group name='State Restore'>" + string.Format(phase, "STATERESTORE") + "<step name='Windows Update (Pre-Application Installation)' disable='true' /></group>" +
                    "</sequence>");
                var updater = new MdtUpdater(folder.Path);

                Assert.True(updater.GetNeedsUpdate());
                updater.Update();

                // Afterwards the Windows Update step stands between the Lock Screen and Unlock
                // Screen steps and is enabled, driver injection reads ALL, and UserDataLocation
                // appears in the file.
                var stateRestore = System.Xml.Linq.XElement.Load(taskSequence).Elements("group").Last().Elements("step").ToList();
                Assert.Equal(new[] { "Lock Screen", "Windows Update (Pre-Application Installation)", "Unlock Screen" }, stateRestore.Select(step => (string)step.Attribute("name")));
                Assert.Equal("false", (string)stateRestore[1].Attribute("disable"));
                Assert.Contains("<variable name=\"DriverInjectionMode\" property=\"DriverInjectionMode\">ALL</variable>", File.ReadAllText(taskSequence));
                Assert.Contains("UserDataLocation", File.ReadAllText(taskSequence));
                // A second check finds nothing left to patch, so the update is applied once.
                Assert.False(updater.GetNeedsUpdate());
            }
        }

        /// <summary>
        /// Gives each step's input through the answer the test sets, as a dialog or answer file does.
        /// </summary>
        private sealed class AnsweringIOManager : IUserIOManager
        {
            private readonly Func<StepBase, bool> _answer;

            public AnsweringIOManager(Func<StepBase, bool> answer)
            {
                _answer = answer;
            }

            /// <summary>
            /// No window is shown.
            /// </summary>
            public bool IsVisible => false;

            /// <summary>
            /// The answer supplies the step's input; its result stands for OK (true) or cancel
            /// (false).
            /// </summary>
            public bool GetUserInput(StepBase stepCommand) => _answer(stepCommand);

            /// <summary>
            /// Dialogs that no test answers throw, so any step that asks for one fails the test.
            /// </summary>
            public string AskForFileName(string filterExpression) => throw new NotSupportedException();

            public string AskForFolder(string description, bool showNewFolderButton) => throw new NotSupportedException();

            /// <summary>
            /// Errors and messages are thrown instead of shown, so a step that reports one fails
            /// the test.
            /// </summary>
            public void DisplayError(Exception exception, string title) => throw exception;

            public void DisplayError(string message, string title) => throw new InvalidOperationException(message);

            public void DisplayMessage(string text, string caption) => throw new InvalidOperationException(text);

            public ADObject SelectADComputerObject() => throw new NotSupportedException();

            public ADObject SelectADUserObject() => throw new NotSupportedException();
        }
    }
}
