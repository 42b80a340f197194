/*
 * Drives the command-line tool end to end through Program.Main and checks its console text and the
 * files it leaves in a Signed folder. Each Run call moves into a fresh temp folder, empties the
 * shared writer and points both stdout and stderr at it, so a test sees only its own output and
 * files. Certificate tests load test.pfx from the test assembly's base directory with the Password
 * constant. The last test calls Program.SignXmlFile and Program.VerifyXmlFile directly to check
 * that a signature holds until the content changes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using Xunit;

// Program.Main works on the current directory and the console, which all tests share.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ALDEFEN.MinID.Cmd.Tests
{
    public class ProgramTests
    {
        private const string Password = "secret";
        /// <summary>
        /// SAML metadata namespace, needed because child elements are looked up by local name plus
        /// namespace.
        /// </summary>
        private const string Metadata = "urn:oasis:names:tc:SAML:2.0:metadata";

        // One writer for the whole run: the parser keeps the console writer it first sees.
        private static readonly StringWriter Output = new StringWriter();

        /// <summary>
        /// Built as an absolute path so it still resolves after EnterNewFolder changes the current
        /// directory.
        /// </summary>
        private static readonly string Pfx = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "test.pfx");

        /// <summary>
        /// Gives each test its own randomly named folder as current directory, so relative paths
        /// such as "Signed/..." point at that test's files only.
        /// </summary>
        private static void EnterNewFolder()
        {
            Directory.SetCurrentDirectory(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName);
        }

        /// <summary>
        /// Returns everything Main wrote, with stderr and stdout mixed in one buffer; clearing the
        /// builder drops the previous test's text.
        /// </summary>
        private static string Run(params string[] args)
        {
            EnterNewFolder();
            Output.GetStringBuilder().Clear();
            Console.SetOut(Output);
            Console.SetError(Output);
            Program.Main(args);
            return Output.ToString();
        }

        [Fact]
        public void Help_PrintsUsageScreen()
        {
            var output = Run("--help");

            Assert.Contains("-h, --Host", output);
            Assert.Contains("-t, --CertificateThumbprint", output);
            Assert.Contains("-m, --MetaFile", output);
            Assert.Contains("(Default: /minid/consumer.ashx)", output);
        }

        [Fact]
        public void MissingFriendlyName_PrintsParseError()
        {
            // With only a host given, parsing fails before any certificate work, so no Signed
            // folder may appear.
            var output = Run("-h", "www.mysite.example");

            Assert.Contains("-f/--FriendlyName required option is missing.", output);
            Assert.Contains("ERROR - please check your parameters.", output);
            Assert.False(Directory.Exists("Signed"));
        }

        [Fact]
        public void FromPfx_WritesSignedMetadataAndProperties()
        {
            Run("-c", Pfx, "-p", Password, "-h", "www.mysite.example", "-f", "My Company Portal",
                "-a", "/myapp", "-e", "www.mysite.example_myapp", "--Protocol", "http");

            var meta = new XmlDocument();
            meta.Load("Signed/www.mysite.example_myapp_sp_Meta.xml");
            Assert.Equal("www.mysite.example_myapp", meta.DocumentElement.GetAttribute("entityID"));
            Assert.Equal("_www_mysite_example_myapp", meta.DocumentElement.GetAttribute("ID"));

            Assert.True(Program.VerifyXmlFile("Signed/www.mysite.example_myapp_sp_Meta.xml", new X509Certificate2(Pfx, Password).PublicKey.Key));

            // Expected child order is the Signature, then the signing key, then the encryption
            // key, both holding the same certificate's raw data in Base64.
            var descriptor = meta.DocumentElement["SPSSODescriptor", Metadata];
            var certificate = Convert.ToBase64String(new X509Certificate2(Pfx, Password).RawData);
            Assert.Equal("Signature", descriptor.ChildNodes[0].LocalName);
            Assert.Equal("signing", ((XmlElement)descriptor.ChildNodes[1]).GetAttribute("use"));
            Assert.Equal("encryption", ((XmlElement)descriptor.ChildNodes[2]).GetAttribute("use"));
            Assert.Equal(certificate, descriptor.ChildNodes[1].InnerText);
            Assert.Equal(certificate, descriptor.ChildNodes[2].InnerText);
            // Endpoint URLs join protocol, host and app path with the default /minid paths shown
            // in the help text.
            Assert.Equal("http://www.mysite.example/myapp/minid/slo.ashx", descriptor["SingleLogoutService", Metadata].GetAttribute("Location"));
            Assert.Equal("http://www.mysite.example/myapp/minid/consumer.ashx", descriptor["AssertionConsumerService", Metadata].GetAttribute("Location"));

            var properties = File.ReadAllText("Signed/www.mysite.example_myapp_properties.txt");
            // Each value must appear as the right side of a key=value line ending in "\n".
            foreach (var value in new[] { "www.mysite.example_myapp", "http", "www.mysite.example", "/myapp", "My Company Portal" })
                Assert.Contains("=" + value + "\n", properties);
        }

        [Fact]
        public void WrongPfxPassword_PrintsErrorAndWritesNoMetadata()
        {
            // Directory.GetFiles throws when the folder is missing, so this test expects Signed to
            // exist but stay empty.
            var output = Run("-c", Pfx, "-p", "wrong", "-h", "www.mysite.example", "-f", "My Company Portal");

            Assert.DoesNotContain("* Certificate... OK", output);
            Assert.Contains("CryptographicException", output);
            Assert.Empty(Directory.GetFiles("Signed"));
        }

        [Fact]
        public void Thumbprint_FindsCertificateInStore()
        {
            // Imports the pfx into the My store and waits, so Main can find it by thumbprint;
            // passing it lower-cased checks that this form is accepted.
            Process.Start("certmgr", $"-add -c -p {Password} My \"{Pfx}\"").WaitForExit();
            var thumbprint = new X509Certificate2(Pfx, Password).Thumbprint.ToLowerInvariant();

            Run("-t", thumbprint, "-h", "www.mysite.example", "-f", "My Company Portal");

            Assert.True(File.Exists("Signed/www.mysite.example_sp_Meta.xml"));
            Assert.True(File.Exists("Signed/www.mysite.example_properties.txt"));

            // A thumbprint absent from the store must give the not-found message.
            var output = Run("-t", "00112233", "-h", "www.mysite.example", "-f", "My Company Portal");

            Assert.Contains("Could not find certificate, thumbprint: 00112233", output);
        }

        [Fact]
        public void MetaFile_PrintsCertificateOfGeneratedMetadata()
        {
            Run("-c", Pfx, "-p", Password, "-h", "www.mysite.example", "-f", "My Company Portal");
            // Made absolute here because the next Run switches to a new folder.
            var file = Path.GetFullPath("Signed/www.mysite.example_sp_Meta.xml");

            var output = Run("-m", file, "-h", "www.mysite.example", "-f", "My Company Portal");

            var certificate = new X509Certificate2(Pfx, Password);
            Assert.Contains(certificate.Subject, output);
            Assert.Contains(certificate.Thumbprint, output);
        }

        [Fact]
        public void SignXmlFile_SignatureVerifiesUntilContentChanges()
        {
            EnterNewFolder();
            var certificate = new X509Certificate2(Pfx, Password);

            Program.SignXmlFile("<Doc ID=\"_doc\"><Part><Value>1</Value></Part></Doc>", "_doc", "signed.xml", certificate);

            Assert.True(Program.VerifyXmlFile("signed.xml", certificate.PublicKey.Key));

            // Changing one value after signing must make verification fail, showing the reference
            // to "_doc" covers the element's contents.
            File.WriteAllText("signed.xml", File.ReadAllText("signed.xml").Replace("<Value>1</Value>", "<Value>2</Value>"));

            Assert.False(Program.VerifyXmlFile("signed.xml", certificate.PublicKey.Key));
        }
    }
}
