// Stand-in for the maker's installer library Updater (outside code that can't be had): keeps the
// installation procedure of a product whose install was interrupted in a file
// (%TEMP%\Zalrevel Medical\Updater\InstallationProcedure.xml), so that the install wizard can resume it.
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using UnifiedTools;

namespace Updater
{
    public static class InstallationProcedureRunner
    {
        /// <summary>
        /// The file the procedure is kept in.
        /// </summary>
        public static string GetStoredProcedureFile()
        {
            return Path.Combine(Path.GetTempPath(), "Zalrevel Medical", "Updater", "InstallationProcedure.xml");
        }

        /// <summary>
        /// Keeps the procedure of the product being installed until the file is deleted after success.
        /// </summary>
        public static void StoreProcedure(string productName, InstallationProcedure procedure)
        {
            StringWriter text = new StringWriter();
            new XmlSerializer(typeof(InstallationProcedure)).Serialize(text, procedure);
            XDocument doc = new XDocument(new XElement("StoredProcedure", new XAttribute("Product", productName), XElement.Parse(text.ToString())));
            Directory.CreateDirectory(Path.GetDirectoryName(GetStoredProcedureFile()));
            doc.Save(GetStoredProcedureFile());
        }

        /// <summary>
        /// The name of the product whose install was interrupted, null when there is none.
        /// </summary>
        public static string GetStoredProcedureProduct()
        {
            XDocument doc = Load();
            return doc == null ? null : (string)doc.Root.Attribute("Product");
        }

        /// <summary>
        /// The stored procedure, null when there is none.
        /// </summary>
        public static InstallationProcedure GetStoredProcedure()
        {
            XDocument doc = Load();
            XElement element = doc == null ? null : doc.Root.Elements().FirstOrDefault();
            if (element == null)
            {
                return null;
            }
            using (XmlReader reader = element.CreateReader())
            {
                return (InstallationProcedure)new XmlSerializer(typeof(InstallationProcedure)).Deserialize(reader);
            }
        }

        private static XDocument Load()
        {
            try
            {
                if (File.Exists(GetStoredProcedureFile()))
                {
                    return XDocument.Load(GetStoredProcedureFile());
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Stored installation procedure not read");
            }
            return null;
        }
    }
}
