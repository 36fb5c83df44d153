/*
 * Sends feedback packages through IfpClient into a temporary folder and runs IfpServer's private
 * ProcessFile on the written files. The tests check the package file name, the compression flag,
 * that the data reaches the extension's delegate, that processed files are deleted, and that a
 * package whose signed data was changed is moved to the Error folder. Signing and the server's
 * constructor rely on the machine store and Windows libraries, so the test signs through
 * reflection, builds the server without its constructor and sets its error folder and delegate by
 * reflection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using Dalnovik.Ifp;
using Xunit;

namespace Dalnovik.Tests.Ifp
{
    public class IfpTests
    {
        /// <summary>
        /// Identifies the extension; the client writes its packages into IFPDATA under this GUID in
        /// the braced B format.
        /// </summary>
        private static readonly Guid Extension = new Guid("3c1e6d50-8a41-4f7e-9d0b-5b2f6e7a1c24");

        /// <summary>A self-signed test certificate (CN=PC1.test.local) with its key, as a PKCS #12 file without password.</summary>
        private const string TestCertificate =
            "MIIGCQIBAzCCBc8GCSqGSIb3DQEHAaCCBcAEggW8MIIFuDCCArcGCSqGSIb3DQEHBqCCAqgwggKkAgEAMIICnQYJKoZIhvcNAQcB"
            + "MBwGCiqGSIb3DQEMAQMwDgQITKCE2boVssMCAggAgIICcPgvTCaiIt44tKbRIKiUoHepYInZDc2KV8l9RDuRpVWkzNRaC8qKI4tH"
            + "oFEbhMiJEkAe8CagrRQlUe4Q6FhddIbQlwwYQXB1bIIojhIHbILuj9NgwcRViFqMtbhw2xW42T+G4kfLv3VVNjPAr+xbqS02H0yW"
            + "jPkXvI3vKwBrbTcAPMAf0N6p4dtAmxg576iHKRdmHnYf2MuqHskJjZXT6TA62vQtU806l/qLuqinn4Lfuh6KmRHIRregy1lwWwVh"
            + "gFkZq8p1X1zY+xz9/Sun+KkPjMloHCDYp4pA5ax64t6ORbXXuwEnKNBiZe1HF+NMgVfMn89OSGnWl4CxsAiv3oF0lBdGRpSn03jN"
            + "npjGhx7UZ5ZcCxEppvlZ0ieKhLhG4RadenDm/UeW6ecL1M7JtVT/DL3TiN9QPS8tyT8FOPmwt7UZRb9BOKtxSMDnYRBZpFoi2bew"
            + "TMPcbIvvo3VxXdeCCDzXd0/1+JruvmMqRx8qkd0mP8rGL4UZGPmlvOH3zzMm5UrB1Cd8qCxHEkyKml8tuVfS2tz52qHYmd3lUQs4"
            + "QPs2X8LNWQEZ6xGok/I3gjEcRmQ93XVi1i0jLPYAfu/NzBJKP/3XEwb20teTcLVgF4qjMMX3zfg0Xq9l9j3gGDTdIH7nDlinu3CV"
            + "a9BYdt3t+oeq6U60F9UfgfrqDqqrNIrLNpxhHvGLboua7R/Al/wf09AEoi1bw3+FxX1yzd5c1y1Y7bBW93+CYznTy1hn9fwfwzgU"
            + "uvcBudJt+xpapTUIoAAZVl/mRXyWs32VUgqY5q/iGKh483WD85yh29rFJlCWt+JbJNcgjCWdo/D/7zCCAvkGCSqGSIb3DQEHAaCC"
            + "AuoEggLmMIIC4jCCAt4GCyqGSIb3DQEMCgECoIICpjCCAqIwHAYKKoZIhvcNAQwBAzAOBAi6Fw0IlxV8MwICCAAEggKA9mcGgej3"
            + "mCpwtHlW4ppToVPBh4jJa8Tt5A9DtXPEVw4hL1fiKE4sw2QXeeL8vNmbVzD4AYGVxrSC/iaJeOqi/MM9K6OzIwEFkgoiznGBd5GL"
            + "ldzC9rlxz1Zok4RWnvEBV0h71GVjuGZtLibybGSDj9UxCWl73vVziYFwwylyAekaWE+bFqg6OTtKuXpqldX/Mv3L6a4Q2XLM3Li1"
            + "+dhg13LDj4wEK4ou9PKv7v2FdNWtJpFqy9yPhG8T/ISSQEv36BUMRrylOkejmVY7aQAR8RdeSbR0Y9Dcd2iUh1EMvs/43GNFq8vK"
            + "H/lv69d6og6N7OIYZQhWPv/FcwiYQeusTMkKBzkOKMnUfoSz3awQ/C6++9EPeDtMGzfmF6A/m5UTyGhFycY9fbxVaavcG0dIJXmJ"
            + "4lRX6rj7BX41aN+k+cbAFU4mNyn2ekhIgv7u8hdkGG4vH+T2ZiNdY87AvEYi5gp7qYpJrkWVZUfrLMFDDlkZz2P0d8mrZKEKsRZy"
            + "qcznH7iyYTrFx0qUz8kACyYqAX+/fUBjWowerBHkHBdJ96fXs0NITtK2CyEd1apjafSVFYfTg8g/LvU0k62IMak/p2HljbBMCp51"
            + "msiTxk2SsbI8raBADcF6/R6iA0c1ZmMCfYYJV5nCmgbAUlZaKRIw1patZppcwddcgHRaefDd/zbiF6f2DNzmN8W2mCO5+XcxL/+N"
            + "QFdfnTrl3t2C7LdNZRHKee8x8oqk6CRtcI4eDjGc+45LhL8PdPv9voQ/KwvgOpo3MycEvgqOpYtRzkFTdwtg+jOv4v6R70ucROKk"
            + "TRZ4IKUfDAA4+gAmxJ6cm2jLzn9oOSmkhDzWQHUSf3V6vjElMCMGCSqGSIb3DQEJFTEWBBS3VCGrcdTGHkK1wbsC4EMugYdVvDAx"
            + "MCEwCQYFKw4DAhoFAAQUsnolj0vqlXDJmX132gpGL1fk1OYECDB5FMJXj606AgIIAA==";

        /// <summary>
        /// Runs once compressed and once not; the data holds non-ASCII letters, so the round trip
        /// also has to keep their encoding intact.
        /// </summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void TheClientsPackageIsNamedAfterSenderAndIdAndTheServerForwardsItsData(bool compress)
        {
            using (var folder = new TestFolder())
            {
                var file = Send(folder, compress, "Feedback from PC1: \u00c5\u00c4\u00d6");
                var package = IfpPackage.Deserialize(Load(file));

                // The file name is the sender with its backslash turned into @, a space, the
                // package id and .IFP, so a sender A\B gives a name that starts with "A@B ".
                Assert.Equal(package.Sender.Replace('\\', '@') + " " + package.Id + ".IFP", Path.GetFileName(file));
                Assert.Equal(compress, package.IsCompressed);
                Assert.Equal(new[] { "Feedback from PC1: \u00c5\u00c4\u00d6" }, Process(folder, file));
                // ProcessFile removes a file once its data has been forwarded.
                Assert.False(File.Exists(file));
            }
        }

        [Fact]
        public void ASignedPackageIsForwardedAndATamperedOneIsMovedToTheErrorFolder()
        {
            using (var folder = new TestFolder())
            {
                var signed = Send(folder, false, "signed feedback");
                var document = Load(signed);
                // The client signs with the computer's certificate; Mono's machine store has none.
                typeof(IfpBase).GetMethod("SignXml", BindingFlags.NonPublic | BindingFlags.Static)
                    .Invoke(null, new object[] { document, new X509Certificate2(Convert.FromBase64String(TestCertificate), "") });
                // The signed document is saved over the client's file before the copy is altered,
                // so that file keeps an intact signature.
                document.Save(signed);
                // Changing the Data element after signing leaves the signature in place but no
                // longer matching the content.
                document.SelectSingleNode("//Data").InnerText = Convert.ToBase64String(Encoding.UTF8.GetBytes("changed feedback"));
                var tampered = folder.File("tampered.IFP");
                document.Save(tampered);

                // Only the intact file's data reaches the delegate; the tampered file is moved,
                // not deleted, into Error under its own name.
                Assert.Equal(new[] { "signed feedback" }, Process(folder, signed, tampered));
                Assert.False(File.Exists(signed));
                Assert.True(File.Exists(Path.Combine(folder.File("Error"), "tampered.IFP")));
            }
        }

        /// <summary>
        /// Sends through the client to a server named by the test folder: the client writes to
        /// \\server\IFPDATA\{extension}, which MONO_IOMAP maps into the folder.
        /// </summary>
        private static string Send(TestFolder folder, bool compress, string data)
        {
            // The folder path is given to the client as its server, so it writes under
            // folder/IFPDATA/{guid}; the folder is created first, and Single fails the test unless
            // exactly one file was written there.
            var inFolder = Directory.CreateDirectory(Path.Combine(folder.Path, "IFPDATA", Extension.ToString("B"))).FullName;
            new IfpClient(folder.Path, Extension).Send(compress, IfpPackage.PackagePriority.High, data);
            return Directory.GetFiles(inFolder).Single();
        }

        private static XmlDocument Load(string file)
        {
            var document = new XmlDocument();
            document.Load(file);
            return document;
        }

        /// <summary>
        /// Runs the server's own ProcessFile on each file. The server's constructor shares and
        /// secures its In folder through netapi32 and advapi32, which Mono lacks, so the server is
        /// given here the Error folder and the extension's delegate its constructor would set.
        /// </summary>
        private static List<string> Process(TestFolder folder, params string[] files)
        {
            var received = new List<string>();
            // GetUninitializedObject skips the constructor, so every field stays at its default
            // apart from the two set next.
            var server = (IfpServer)FormatterServices.GetUninitializedObject(typeof(IfpServer));
            SetField(server, "_errorDirectory", Directory.CreateDirectory(folder.File("Error")).FullName);
            // The delegate collects each forwarded string in order, which lets the tests compare
            // received data with a plain array.
            SetField(server, "_processExtensionFeedbackDataDelegates", new IfpServer.ProcessExtensionFeedbackDataDelegate(received.Add));
            var processFile = typeof(IfpServer).GetMethod("ProcessFile", BindingFlags.NonPublic | BindingFlags.Instance);
            foreach (var file in files)
            {
                // Files are processed in the given order, so received lists their data in that
                // order.
                processFile.Invoke(server, new object[] { file });
            }
            return received;
        }

        private static void SetField(IfpServer server, string name, object value)
        {
            typeof(IfpServer).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(server, value);
        }
    }
}
