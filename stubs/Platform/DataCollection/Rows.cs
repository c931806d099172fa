// Stand-in for the platform's table rows and their XML form, which can't be had here.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Alnotor.DataCollection.Xml;
using Alnotor.Warehouse;

namespace Alnotor.DataCollection.Xml
{
    /// <summary>
    /// A row of a server table: fields by name.
    /// </summary>
    public class Row : FieldsObject
    {
    }

    public class RowCollection : List<Row>
    {
    }
}

namespace Alnotor.DataCollection.Serialization
{
    /// <summary>
    /// Gives rows as XML text: &lt;Rows&gt;&lt;Row&gt;&lt;Field Name="..."&gt;value&lt;/Field&gt;...
    /// </summary>
    public class XmlSerializer
    {
        public string Serialize(RowCollection rows)
        {
            return new XElement("Rows", rows.Select(row => new XElement("Row",
                row.Fields.Select(field => new XElement("Field", new XAttribute("Name", field.FieldName),
                    System.Convert.ToString(field.Value, CultureInfo.InvariantCulture)))))).ToString();
        }
    }
}
