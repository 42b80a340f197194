using System.Text;
using System.Xml;

namespace ALDEFEN.MinID.Cmd
{
    /// <summary>
    /// Extension helpers for writing XML output.
    /// </summary>
    public static class Extensions
    {
        /// <summary>
        /// Reparses the element into a fresh document so it is saved as its own root with
        /// indentation.
        /// </summary>
        public static void SaveFormatted(this XmlElement xmlElement, string filename)
        {
            var doc = new XmlDocument();
            doc.LoadXml(xmlElement.OuterXml);
            var xtw = new XmlTextWriter(filename, Encoding.UTF8)
            {
                Formatting = Formatting.Indented
            };
            doc.Save(xtw);
            xtw.Close();
        }
    }
}
