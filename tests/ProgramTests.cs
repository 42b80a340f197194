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

        // One writer for the whole run: the parser keeps the console writer it first sees.
        private static readonly StringWriter Output = new StringWriter();

        private static readonly string Pfx = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "test.pfx");

        private static string Run(params string[] args)
        {
            Directory.SetCurrentDirectory(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName);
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
            var output = Run("-h", "www.mysite.example");

            Assert.Contains("-f/--FriendlyName required option is missing.", output);
            Assert.Contains("ERROR - please check your parameters.", output);
            Assert.False(Directory.Exists("Signed"));
        }
    }
}
