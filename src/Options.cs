/*
 * Holds the command-line settings that Program.Main fills through the CommandLine parser. When
 * MetaFile is set, Main only prints the certificate found in that file and returns, ignoring every
 * other setting. Otherwise the certificate comes from the thumbprint if one is given, else from
 * the pfx file and password.
 */
using CommandLine;
using CommandLine.Text;

namespace ALDEFEN.MinID.Cmd
{
    public class Options
    {
        [Option('h', "Host", Required = true, HelpText = "ie. www.mysite.example")]
        public string Host { get; set; }

        [Option('a', "AppPath", DefaultValue = "", Required = false, HelpText = "ie. /myapp (like http://www.mysite.example/myapp)")]
        public string AppPath { get; set; }  

        [Option('e', "EntityId", DefaultValue = null, Required = false, HelpText = "ie. www.mysite.example_myapp (if null - fallback to Host)")]
        public string EntityId { get; set; }  

        [Option('c', "CertificateFileName", Required = false, HelpText = "ie. c:\\path\\mycertp.pfx")]
        public string CertificateFileName { get; set; }

        [Option('p', "CertificatePassword", Required = false, HelpText = "ie. c:\\path\\mycertp.pfx")]
        public string CertificatePassword { get; set; }     

        /// <summary>
        /// Takes precedence over the pfx file; it is matched case-insensitively in the
        /// LocalMachine, then CurrentUser, personal store, and Main fails if neither holds it.
        /// </summary>
        [Option('t', "CertificateThumbprint", Required = false, HelpText = "thumbprint")]
        public string CertificateThumbprint { get; set; }

        [Option('f', "FriendlyName", Required = true, HelpText = "ie. My Company Portal")]
        public string FriendlyName { get; set; }

        [Option("Protocol", DefaultValue = "https", Required = false, HelpText = "ie. https")]
        public string Protocol { get; set; }

        [Option("SloPath", DefaultValue = "/minid/slo.ashx", Required = false, HelpText = "Path to SingleLogout handler")]
        public string SloPath { get; set; }

        [Option("ConsumerPath", DefaultValue = "/minid/consumer.ashx", Required = false, HelpText = "Path to AssertionConsumer handler")]
        public string ConsumerPath { get; set; }

        [Option('m', "MetaFile", HelpText = "Used to extract the certificate used to sign the document.")]
        public string MetaFile { get; set; }

        /// <summary>
        /// Parsing errors stored here feed the help text GetUsage builds.
        /// </summary>
        [ParserState]
        public IParserState LastParserState { get; set; }

        [HelpOption]
        public string GetUsage()
        {
            return HelpText.AutoBuild(this,
                                      (HelpText current) => HelpText.DefaultParsingErrorsHandler(this, current));
        }
    }
}
