using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using System.IO;
using CommandLine;

namespace ALDEFEN.MinID.Cmd
{
    internal class Program
    {
        private const string SignedDirectory = "Signed";

        public static void Main(string[] args)
        {
            var options = new Options();

            if (!Parser.Default.ParseArguments(args, options))
                Console.WriteLine("ERROR - please check your parameters.");
            else
            {
                // Print-only mode: exits after showing the certificate, before any output folder
                // or file is made.
                if (!string.IsNullOrEmpty(options.MetaFile))
                {
                    var meta = new XmlDocument();
                    meta.Load(options.MetaFile);

                    XmlNamespaceManager mgr = new XmlNamespaceManager(meta.NameTable);
                    mgr.AddNamespace("sig", "http://www.w3.org/2000/09/xmldsig#");

                    // Takes the first ds:X509Certificate anywhere in the document; throws if none
                    // exists.
                    var certificateData = meta.SelectSingleNode("//sig:X509Certificate", mgr).InnerText;

                    var certbytes = Convert.FromBase64String(certificateData);

                    var certificate = new X509Certificate2(certbytes);

                    Console.WriteLine(certificate);

                    return;
                }

                try
                {
                    var appPath = options.AppPath;
                    var hostname = options.Host;
                    //the entityid - if null - fallback to hostname
                    var entityId = options.EntityId ?? options.Host;
                    var protocol = options.Protocol;
                    var signedFile = $"{SignedDirectory}\\{entityId}_sp_Meta.xml";
                    var propertiesFile = $"{SignedDirectory}\\{entityId}_properties.txt";
                    var certificateFilename = options.CertificateFileName;
                    var certificatePassword = options.CertificatePassword;
                    var certificateThumbprint = options.CertificateThumbprint;
                    var sloPath = options.SloPath;
                    var consumerPath = options.ConsumerPath;
                    var friendlyName = options.FriendlyName;
                    //Used for signing - entity id with _ instead of .
                    var sid = $"_{entityId.Replace(".", "_")}";

                    if (!Directory.Exists(SignedDirectory))
                        Directory.CreateDirectory(SignedDirectory);

                    Console.WriteLine("* Settings: ");
                    Console.WriteLine("-- EntityId: " + entityId);
                    Console.WriteLine("-- AppPath: " + appPath);
                    Console.WriteLine("-- Protocol: " + protocol);
                    Console.WriteLine("-- Pfx: " + certificateFilename);
                    // Masks the password so it never reaches the console.
                    Console.WriteLine("-- Pfx password: " + (string.IsNullOrEmpty(certificatePassword) ? "" : "********"));
                    Console.WriteLine("-- Pfx thumbprint: " + certificateThumbprint);
                    Console.WriteLine("-- slo path: " + sloPath);
                    Console.WriteLine("-- consumer path: " + consumerPath);
                    Console.WriteLine("-- friendly name: " + friendlyName);

                    // allowNull is false, so a missing thumbprint throws instead of returning
                    // null.
                    var certificate = !string.IsNullOrEmpty(certificateThumbprint) 
                        ? FindCertificate(certificateThumbprint, false) 
                        : new X509Certificate2(certificateFilename, certificatePassword);

                    Console.WriteLine("* Certificate... OK");
                    Console.WriteLine("--: " + certificate.Thumbprint);

                    File.WriteAllText(signedFile, string.Format(Resources.SPMETA, entityId, hostname, appPath, protocol, sid, sloPath, consumerPath));

                    // Each call inserts before the first child, so the signing descriptor, added
                    // last, ends up before the encryption one.
                    AddKeyDescriptor(signedFile, "encryption", certificate);
                    AddKeyDescriptor(signedFile, "signing", certificate);

                    Console.WriteLine("* KeyDescriptors... OK");

                    var xmlDoc = new XmlDocument();
                    xmlDoc.Load(signedFile);

                    // Reformatting runs before signing, so the signature covers the KeyDescriptors
                    // and the indentation as they are written.
                    xmlDoc.DocumentElement.SaveFormatted(signedFile);

                    // The SPMETA template must carry an element whose ID equals sid, because the
                    // signature reference points to "#" + sid.
                    SignXmlFile(File.ReadAllText(signedFile), sid, signedFile, certificate);

                    Console.WriteLine("* File signature... OK");

                    Console.WriteLine($"* Signed file ({signedFile}) created... OK");

                    using (var sw = new StreamWriter(propertiesFile))
                    {
                        sw.Write(Resources.PROPERTIES, entityId, protocol, hostname, appPath, friendlyName);
                    }

                    Console.WriteLine($"* Properties file ({propertiesFile}) created... OK");

                    Console.WriteLine("* Finished... OK");
                    Console.WriteLine("**");
                    Console.WriteLine("**");
                    Console.WriteLine($"** Files created in \\{SignedDirectory}");
                    Console.WriteLine("**");
                    Console.WriteLine("** Send the files (toghether with logo) to idporten@difi.no");
                    Console.WriteLine("** Logo: 90px X 135px (#f3f4f4) (PNG)");                            
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message + "\n\n" + e);
                }
            }
        }

        /// <summary>
        /// Looks in LocalMachine\My first, then CurrentUser\My; matching ignores case, so the
        /// thumbprint's letter case doesn't matter.
        /// </summary>
        private static X509Certificate2 FindCertificate(string thumbprint, bool allowNull)
        {
            // An empty thumbprint returns null even when allowNull is false.
            if (string.IsNullOrEmpty(thumbprint))
                return null;

            X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);

            var collection = store.Certificates.Cast<X509Certificate2>();

            var certificate = collection.FirstOrDefault(a => a.Thumbprint?.Equals(thumbprint, StringComparison.CurrentCultureIgnoreCase) ?? false);

            store.Close();

            if (certificate == null)
            {
                store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadOnly);

                collection = store.Certificates.Cast<X509Certificate2>();

                certificate = collection.FirstOrDefault(a => a.Thumbprint?.Equals(thumbprint, StringComparison.CurrentCultureIgnoreCase) ?? false);

                store.Close();
            }

            if (certificate == null && !allowNull)
                throw new Exception("Could not find certificate, thumbprint: " + thumbprint);

            return certificate;
        }

        /// <summary>
        /// Reloads and rewrites the file each call, adding a KeyDescriptor with the certificate
        /// inside the root's first child.
        /// </summary>
        private static void AddKeyDescriptor(string signedfilename, string use, X509Certificate cer)
        {
            var xmlDoc = new XmlDocument();
            xmlDoc.Load(signedfilename);

            var keyinfo = GetKeyinfo(cer);
            var node = xmlDoc.ImportNode(keyinfo, true);

            var descriptor = xmlDoc.CreateElement("KeyDescriptor", "urn:oasis:names:tc:SAML:2.0:metadata");
            descriptor.SetAttribute("use", use);
            var keyInfo = xmlDoc.CreateElement("KeyInfo", "http://www.w3.org/2000/09/xmldsig#");
            descriptor.AppendChild(keyInfo);
            keyInfo.AppendChild(node);

            // Placed before that element's first child; SignXmlFile later inserts the Signature
            // before both descriptors.
            xmlDoc.DocumentElement.FirstChild.InsertBefore(descriptor, xmlDoc.DocumentElement.FirstChild.FirstChild);

            xmlDoc.Save(signedfilename);
        }

        private static XmlElement GetKeyinfo(X509Certificate cer)
        {
            return new KeyInfoX509Data(cer).GetXml();
        }

        /// <summary>
        /// Signs the element referenced by id with an enveloped signature and exclusive
        /// canonicalization, then writes to SignedFileName.
        /// </summary>
        public static void SignXmlFile(string xml, string id, string SignedFileName, X509Certificate2 cer)
        {

            // Get the private key of the certificate.
            AsymmetricAlgorithm key = cer.PrivateKey;

            // Create a new XML document; whitespace is kept, as it is part of what is signed.
            var doc = new XmlDocument { PreserveWhitespace = true };

            // Load the XML.
            doc.LoadXml(xml);

            // Create a SignedXml object.
            var signedXml = new SignedXml(doc);
            // Add the key to the SignedXml document.
            signedXml.SigningKey = key;
            // Set the canonicalization method.
            signedXml.SignedInfo.CanonicalizationMethod = "http://www.w3.org/2001/10/xml-exc-c14n#";

            // Create a reference to be signed.
            var reference = new Reference();
            // The reference resolves by ID, so a missing or duplicate id attribute makes
            // ComputeSignature fail.
            reference.Uri = string.Format("#{0}", id);

            // Add an enveloped transformation to the reference.
            var env = new XmlDsigEnvelopedSignatureTransform();
            // Enveloped transform lets the signature sit inside the element it signs.
            reference.AddTransform(env);

            // Add an exclusive canonicalization transformation to the reference.
            var canonicalEnvelope = new XmlDsigExcC14NWithCommentsTransform();
            reference.AddTransform(canonicalEnvelope);

            // Add the reference to the SignedXml object.
            signedXml.AddReference(reference);

            // Compute the signature.
            signedXml.ComputeSignature();

            // Get the XML representation of the signature and save
            // it to an XmlElement object.
            var xmlDigitalSignature = signedXml.GetXml();

            // KeyInfo is added after computing, so it is not part of SignedInfo.
            var node = doc.ImportNode(xmlDigitalSignature, true);
            var keyInfo = doc.CreateElement("KeyInfo", "http://www.w3.org/2000/09/xmldsig#");
            keyInfo.AppendChild(doc.ImportNode(GetKeyinfo(cer), true));
            node.AppendChild(keyInfo);
            // The signature becomes the first child of the root's first child element.
            doc.DocumentElement.SelectSingleNode("*").InsertBefore(node, doc.DocumentElement.SelectSingleNode("*").FirstChild);

            // Drops the declaration, so the written file has none.
            if (doc.FirstChild is XmlDeclaration)
            {
                doc.RemoveChild(doc.FirstChild);
            }

            // Save the signed XML document to a file specified
            // using the passed string.
            var xmltw = new XmlTextWriter(SignedFileName, new UTF8Encoding(false));
            doc.WriteTo(xmltw);
            xmltw.Close();

        }


        /// <summary>
        /// Checks only the first element named Signature, in any namespace; throws if there is
        /// none.
        /// </summary>
        public static bool VerifyXmlFile(string Name, AsymmetricAlgorithm Key)
        {
            // Create a new XML document; whitespace is kept, as it is part of what is signed.
            var doc = new XmlDocument { PreserveWhitespace = true };

            // Load the XML file.
            doc.Load(Name);

            // Create a new SignedXml object and pass it
            // the XML document class.
            var signedXml = new SignedXml(doc);

            // Find the "Signature" node and create a new
            // XmlNodeList object.
            var nodeList = doc.GetElementsByTagName("Signature");

            // Load the signature node.
            signedXml.LoadXml((XmlElement)nodeList[0]);

            // Check the signature and return the result.
            return signedXml.CheckSignature(Key);
        }
    }
}
