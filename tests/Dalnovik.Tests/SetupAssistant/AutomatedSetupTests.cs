using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Dalnovik.Email;
using Dalnovik.SetupAssistant.Model;
using Dalnovik.SetupAssistant.ViewModel;
using Microsoft.Win32;
using Xunit;

namespace Dalnovik.Tests.SetupAssistant
{
    /// <summary>
    /// The Setup Assistant's automated mode ("Dalnovik.SetupAssistant.exe answers.xml") on the product it
    /// ships: App hands the products Program parsed and the answer file to AutomationIOManager, and ends
    /// the process with 0 when the install returns and 1 when it throws. WPF's Application does not load
    /// on Mono, so the tests make App's calls themselves (AutomatedInstall); a missing answer ends the
    /// process from inside AutomationIOManager, so that test runs in a process of its own.
    /// </summary>
    [Collection("SetupAssistant")]
    public class AutomatedSetupTests
    {
        private const string Product = "CaltafenSelfServicePortal";
        private const string MailKey = @"SOFTWARE\DalnoVik\Caltafen Password Reset\Server\Mail";
        private const string HelpDeskKey = @"SOFTWARE\DalnoVik\Caltafen Password Reset\Server\HelpDesk";

        private static string WriteAnswers(TestFolder folder, string components, string steps)
        {
            var file = folder.File("answers.xml");
            File.WriteAllText(file, "<Answers><Product Id='" + Product + "'>" + components + "</Product>" + steps + "</Answers>");
            return file;
        }

        private static string ShareAnswer(string share)
        {
            return "<Step Id='" + Product + "/Client/Share/ClientShare'><Share>" + share + "</Share></Step>";
        }

        /// <summary>The optional values (the sender's display name, the help desk body) may be left out.</summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void AnAnswerFileInstallsTheSelectedComponentsStepByStep(bool optionalValues)
        {
            Registry.LocalMachine.DeleteSubKeyTree(MailKey, false);
            Registry.LocalMachine.DeleteSubKeyTree(HelpDeskKey, false);
            Registry.LocalMachine.CreateSubKey(@"Software\Microsoft\NET Framework Setup\NDP\v4\Full").Close();
            using (var folder = new TestFolder())
            using (var share = new TestFolder())
            {
                var answers = WriteAnswers(folder,
                    "<Component Id='" + Product + "/Notifications' /><Component Id='" + Product + "/Client' />",
                    "<Step Id='" + Product + "/Notifications/Mail/MailSettings'><ServerName>mail.test.local</ServerName><PortNumber>587</PortNumber>" +
                    "<FromEmail>portal@test.local</FromEmail>" + (optionalValues ? "<FromDisplayName>Portal</FromDisplayName>" : "") + "<ToEmail>helpdesk@test.local</ToEmail></Step>" +
                    "<Step Id='" + Product + "/Notifications/Mail/HelpdeskNotification'><Subject>Password help</Subject>" +
                    "<FromEmail>portal@test.local</FromEmail><ToEmail>helpdesk@test.local</ToEmail>" + (optionalValues ? "<Body>A user asks for help.</Body>" : "") + "</Step>" +
                    ShareAnswer(share.Path));

                AutomatedInstall.Install(answers);

                var mail = new RegistrySmtpSettingsPersister(MailKey).LoadSmtpSettingsWithRecipient();
                Assert.Equal(new object[] { "mail.test.local", 587, "portal@test.local", optionalValues ? "Portal" : "", "helpdesk@test.local" },
                    new object[] { mail.ServerName, mail.PortNumber, mail.SenderAddress, mail.SenderDisplayName, mail.RecipientAddress });
                using (var helpDesk = Registry.LocalMachine.OpenSubKey(HelpDeskKey))
                {
                    Assert.Equal("Password help", helpDesk.GetValue("Subject"));
                    Assert.Equal(optionalValues ? new[] { "A user asks for help." } : null, helpDesk.GetValue("Body"));
                }
                Assert.True(File.Exists(Path.Combine(share.Path, "ReadMe.txt")));
            }
        }

        [Fact]
        public void AMissingStepAnswerEndsTheProgramWithExitCodeOne()
        {
            using (var folder = new TestFolder())
            {
                var answers = WriteAnswers(folder, "<Component Id='" + Product + "/Client' />", string.Empty);
                var testFolder = Path.GetDirectoryName(typeof(AutomatedInstall).Assembly.Location);
                var start = new ProcessStartInfo("csharp", "-r:" + typeof(AutomatedInstall).Assembly.Location +
                    " -e 'Dalnovik.Tests.SetupAssistant.AutomatedInstall.Run(\"" + answers + "\");'")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                };
                start.EnvironmentVariables["MONO_PATH"] = testFolder;

                using (var process = Process.Start(start))
                {
                    var errors = process.StandardError.ReadToEndAsync();
                    var output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();

                    // Nothing reached App's error path (which ends with 1 as well), and the script ran.
                    Assert.Equal(string.Empty, output + errors.Result);
                    Assert.Equal(1, process.ExitCode);
                }
            }
        }
    }

    /// <summary>
    /// What App does with an answer file (App.RunAutomatedAssistant), on the products beside the program.
    /// Program parses them all; on Mono three step classes of other products can't be made (see
    /// SetupModelTests), so the products the answer file names are parsed, each file as Program parses it.
    /// </summary>
    public static class AutomatedInstall
    {
        public static void Install(string answerFile)
        {
            var products = new Collection<Product>(XDocument.Load(answerFile).Root.Elements("Product")
                .SelectMany(product => Directory.GetFiles(Path.Combine(Dalnovik.SetupAssistant.Model.Settings.ProductsRootFolder, (string)product.Attribute("Id")), "*.xml"))
                .Select(ProductParser.Parse).ToList());
            VMServices.UserIOManager = new AutomationIOManager(answerFile);
            AutomationIOManager.InstallProducts(answerFile, products);
        }

        /// <summary>
        /// Installs and ends the process as App does: 0 when the install returns, 1 when it throws (App
        /// logs the exception, here it goes to standard error).
        /// </summary>
        public static void Run(string answerFile)
        {
            try
            {
                Install(answerFile);
                Environment.Exit(0);
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine(exception);
                Environment.Exit(1);
            }
        }
    }
}
