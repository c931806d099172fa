// Stand-in for the warehouse server that loads the connector, which can't be had here: its paths,
// tables, product book and documents, kept in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using Alnotor.Warehouse;

namespace Alnotor.MobileSMARTS
{
    /// <summary>
    /// The server's folders; the host sets them.
    /// </summary>
    public static class PathConfiguration
    {
        public static string LogPath { get; set; }

        public static string DocumentsPath { get; set; }
    }

    /// <summary>
    /// The server's tables (each kept as the XML texts of its uploaded rows) and the way documents
    /// reach DocumentStorage.
    /// </summary>
    public class DataStorage : IDisposable
    {
        private static readonly Dictionary<string, List<string>> _tables = new Dictionary<string, List<string>>();
        private readonly Dictionary<string, List<string>> _uploading = new Dictionary<string, List<string>>();

        public static DataStorage CreateDataStorageForInternal()
        {
            return new DataStorage();
        }

        /// <summary>
        /// The rows of a table, as uploaded, or an empty list.
        /// </summary>
        public static List<string> GetTableRows(string tableName)
        {
            lock (_tables)
            {
                List<string> rows;
                return _tables.TryGetValue(tableName, out rows) ? rows.ToList() : new List<string>();
            }
        }

        /// <summary>
        /// Starts an upload; with replace the rows uploaded before are dropped at its end.
        /// </summary>
        public void BeginUploadTable(string tableName, bool replace)
        {
            lock (_tables)
            {
                List<string> saved;
                _uploading[tableName] = !replace && _tables.TryGetValue(tableName, out saved) ? saved.ToList() : new List<string>();
            }
        }

        public void UploadTableRows(string tableName, string xmlRows)
        {
            _uploading[tableName].Add(xmlRows);
        }

        public void EndUploadTable(string tableName)
        {
            lock (_tables)
            {
                _tables[tableName] = _uploading[tableName];
                _uploading.Remove(tableName);
            }
        }

        /// <summary>
        /// Puts the documents into DocumentStorage, replacing those with the same Id.
        /// </summary>
        public static void SetDocumentsInternal(DocumentCollection documents, bool notify, string userId)
        {
            DocumentCollection stored = DocumentStorage.Documents;
            lock (stored)
            {
                foreach (Document document in documents)
                {
                    stored.RemoveAll(x => x.Id == document.Id);
                    stored.Add(document);
                }
            }
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// The product book. Products added between BeginPersist and EndPersist join the book at its
    /// end, replacing those with the same Id.
    /// </summary>
    public static class ProductsBookAsync
    {
        private static readonly ProductCollection _products = new ProductCollection();
        private static readonly ProductCollection _adding = new ProductCollection();

        public static ProductCollection Products
        {
            get
            {
                lock (_products)
                {
                    var copy = new ProductCollection();
                    copy.AddRange(_products);
                    return copy;
                }
            }
        }

        /// <summary>
        /// The real platform writes the book under documentsPath as the flags say; this one keeps it
        /// in memory.
        /// </summary>
        public static void BeginPersist(string documentsPath, bool flag1, bool flag2, bool flag3)
        {
            lock (_products)
            {
                _adding.Clear();
            }
        }

        public static void AddProducts(ProductCollection products)
        {
            lock (_products)
            {
                _adding.AddRange(products);
            }
        }

        public static void EndPersist(bool flag1, bool flag2)
        {
            lock (_products)
            {
                foreach (Product product in _adding)
                {
                    _products.RemoveAll(x => x.Id == product.Id);
                    _products.Add(product);
                }
                _adding.Clear();
            }
        }
    }

    /// <summary>
    /// The server's documents.
    /// </summary>
    public static class DocumentStorage
    {
        public static DocumentCollection Documents { get; } = new DocumentCollection();

        public static void RemoveDocument(Document document)
        {
            lock (Documents)
            {
                Documents.Remove(document);
            }
        }
    }
}
