// Stand-in for the platform's list of 1C configuration elements, which can't be had here. It reads
// the list from a plain data file: one element a line, "ID;SupportType,SupportType".
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Alnotor.MobileSMARTS.Desktop;

namespace Alnotor.InstallWizard
{
    /// <summary>
    /// A 1C configuration element and the product types that support it.
    /// </summary>
    public class OneCConfigurationElement
    {
        private const string LIST_FILE_NAME = "OneCConfigurationElements.txt";

        public string ID { get; set; }

        public List<OneCSupportType> SupportTypes { get; set; }

        /// <summary>
        /// The elements listed in the folder given, or beside this assembly when it is empty.
        /// </summary>
        public static List<OneCConfigurationElement> GetAvaliableList(string folder)
        {
            if (string.IsNullOrEmpty(folder))
            {
                folder = Path.GetDirectoryName(typeof(OneCConfigurationElement).Assembly.Location);
            }
            var result = new List<OneCConfigurationElement>();
            foreach (string line in File.ReadAllLines(Path.Combine(folder, LIST_FILE_NAME), Encoding.UTF8))
            {
                List<string> fields = CsvParser.ParseLine(line, ';', 0);
                if (fields == null || fields.Count < 2)
                {
                    continue;
                }
                result.Add(new OneCConfigurationElement
                {
                    ID = fields[0],
                    SupportTypes = fields[1].Split(',').Where(x => x.Trim() != "").Select(x => new OneCSupportType { Name = x.Trim() }).ToList()
                });
            }
            return result;
        }
    }

    /// <summary>
    /// A product type that supports a configuration element.
    /// </summary>
    public class OneCSupportType
    {
        public string Name { get; set; }
    }
}
