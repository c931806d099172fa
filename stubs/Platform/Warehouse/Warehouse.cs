// Stand-in for the warehouse platform's designer types and data model, which can't be had here:
// plain in-memory classes with the members that the connector calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Alnotor.Warehouse
{
    /// <summary>
    /// What happens when a call runs past the connector's Timeout.
    /// </summary>
    public enum TimeoutBehavaior
    {
        Abort,
        Continue
    }

    /// <summary>
    /// A method a connector offers to the designer.
    /// </summary>
    public class InvokeMethodAction
    {
    }

    /// <summary>
    /// A named value of a product, document item or table row.
    /// </summary>
    public class Field
    {
        public string FieldName { get; set; }

        public object Value { get; set; }
    }

    /// <summary>
    /// An object with fields by name; setting a field again replaces its value.
    /// </summary>
    public abstract class FieldsObject
    {
        public List<Field> Fields { get; } = new List<Field>();

        public void SetField(string fieldName, object value)
        {
            Fields.RemoveAll(x => x.FieldName == fieldName);
            Fields.Add(new Field { FieldName = fieldName, Value = value });
        }
    }

    public class Packing
    {
        public string Id { get; set; }

        public string Name { get; set; }
    }

    public class PackingCollection : List<Packing>
    {
    }

    public class Product : FieldsObject
    {
        public string Id { get; set; }

        public string Barcode { get; set; }

        public string Name { get; set; }

        public string BasePackingId { get; set; }

        public PackingCollection Packings { get; private set; } = new PackingCollection();

        public void SetPackings(PackingCollection packings)
        {
            Packings = packings;
        }
    }

    public class ProductCollection : List<Product>
    {
    }

    public class DocumentItem : FieldsObject
    {
        public string ProductId { get; set; }

        public string ProductName { get; set; }

        public string ProductBarcode { get; set; }

        public string PackingId { get; set; }

        public decimal DeclaredQuantity { get; set; }

        public decimal CurrentQuantity { get; set; }
    }

    public class Document
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string DocumentTypeName { get; set; }

        public string Description { get; set; }

        public DateTime CreateDate { get; set; }

        public DateTime LastChangeDate { get; set; }

        public string WarehouseId { get; set; }

        public string Appointment { get; set; }

        public bool AutoAppointed { get; set; }

        public bool Finished { get; set; }

        public List<DocumentItem> DeclaredItems { get; } = new List<DocumentItem>();

        public List<DocumentItem> CurrentItems { get; } = new List<DocumentItem>();
    }

    /// <summary>
    /// Documents; reads and changes lock the collection, since the connector's export runs on its
    /// own thread.
    /// </summary>
    public class DocumentCollection : List<Document>
    {
        public DocumentCollection FindByFinished(bool finished)
        {
            var result = new DocumentCollection();
            lock (this)
            {
                result.AddRange(this.Where(x => x.Finished == finished));
            }
            return result;
        }
    }
}

namespace Alnotor.Warehouse.Design
{
    /// <summary>
    /// The name the designer shows for a connector type.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class DisplayTypeNameAttribute : Attribute
    {
        public DisplayTypeNameAttribute(string displayName)
        {
            DisplayName = displayName;
        }

        public string DisplayName { get; }
    }
}
