/*
 * Runs both halves of an exchange connector. A designer connector is set up with the exchange
 * folder and file names, its settings are carried to a server connector, and the server is
 * initialized. The run waits for the incoming file to disappear, prints the products, prices and
 * unfinished documents, and finishes those documents. It then adds a finished inventory document
 * and a finished price-check document, waits until no finished documents remain, and prints the
 * outgoing file.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Alnotor.Connectivity;
using Alnotor.MobileSMARTS;
using Alnotor.Warehouse;
using DesignerConnector = Alnotor.Connectivity.EvoConnectorClient.SMConnector;
using ServerConnector = Zalritor.SMConnector.ServerSide.SMConnector;

namespace Examples
{
    /// <summary>
    /// designer: the designer half's settings in a property grid.
    /// connector &lt;exchange folder&gt;: the server half importing the incoming file and exporting
    /// finished documents to the outgoing one.
    /// </summary>
    static class ConnectorExample
    {
        /// <summary>
        /// The grid edits a fresh designer connector; Application.Run blocks until the form is
        /// closed, and args is not used.
        /// </summary>
        public static void RunDesigner(string[] args)
        {
            var form = new Form { Text = "Супермаг connector", Width = 640, Height = 720 };
            form.Controls.Add(new PropertyGrid { Dock = DockStyle.Fill, SelectedObject = new DesignerConnector() });
            Application.Run(form);
        }

        public static void Run(string[] args)
        {
            // A relative folder is resolved against the current directory.
            string folder = Path.GetFullPath(args[0]);
            PathConfiguration.LogPath = Path.Combine(folder, "Logs");
            PathConfiguration.DocumentsPath = Path.Combine(folder, "Documents");
            var designer = new DesignerConnector { Id = "sm", ExchangeDirPath = folder, ExchangeFileIn = "import.txt", ExchangeFileOut = "export.txt" };
            var server = new ServerConnector();
            ConnectorSettings.Carry(designer, server);
            server.Initialize();

            string incoming = Path.Combine(folder, designer.ExchangeFileIn);
            Console.WriteLine("Waiting for " + incoming + " to be imported...");
            // Gives up after 120 s, and the listing that follows then shows whatever is in storage
            // at that point.
            WaitFor(() => !File.Exists(incoming), 120);

            Console.WriteLine("Product book:");
            foreach (Product product in ProductsBookAsync.Products)
            {
                Console.WriteLine("  {0} {1} {2}", product.Id, product.Name, string.Join(" ", product.Fields.Select(x => x.FieldName + "=" + x.Value)));
            }
            Console.WriteLine("Prices:");
            DataStorage.GetTableRows("Цены").ForEach(Console.WriteLine);
            Console.WriteLine("Documents:");
            foreach (Document document in DocumentStorage.Documents.FindByFinished(false))
            {
                Console.WriteLine("  {0} [{1}] {2}", document.Id, document.DocumentTypeName, document.Name);
                foreach (DocumentItem item in document.DeclaredItems)
                {
                    Console.WriteLine("    {0} {1} x{2}", item.ProductId, item.ProductName, item.DeclaredQuantity);
                    // As a terminal would: the declared items are counted and the document finished.
                    item.CurrentQuantity = item.DeclaredQuantity;
                    // Each declared item is mirrored by a current item with the declared quantity,
                    // with PackingId used as the barcode.
                    document.CurrentItems.Add(new DocumentItem { ProductId = item.ProductId, ProductName = item.ProductName, ProductBarcode = item.PackingId, PackingId = item.PackingId, CurrentQuantity = item.DeclaredQuantity });
                }
                document.Finished = true;
            }

            // Builds one finished inventory document, with quantity 2 for each product, and one
            // finished price-check document, with quantity 1 and НоваяЦена 99.90 for each product.
            // Their type names come from the designer settings.
            var counted = new DocumentCollection();
            var inventory = new Document { Id = "INV-1", DocumentTypeName = designer.InventoryTypeDocument, Finished = true };
            var priceCheck = new Document { Id = "PRC-1", DocumentTypeName = designer.PriceChekTypeDocument, Finished = true };
            foreach (Product product in ProductsBookAsync.Products)
            {
                inventory.CurrentItems.Add(new DocumentItem { ProductId = product.Id, ProductName = product.Name, ProductBarcode = product.Barcode, CurrentQuantity = 2 });
                var item = new DocumentItem { ProductId = product.Id, ProductName = product.Name, ProductBarcode = product.Barcode, CurrentQuantity = 1 };
                item.SetField("НоваяЦена", 99.90m);
                priceCheck.CurrentItems.Add(item);
            }
            counted.Add(inventory);
            counted.Add(priceCheck);
            DataStorage.SetDocumentsInternal(counted, false, "");

            Console.WriteLine("Waiting for the export pass (every {0} s)...", designer.TimeoutExport);
            // The wait is one export interval plus 60 s; for example, TimeoutExport 30 gives at
            // most 90 s, or 900 polls.
            WaitFor(() => DocumentStorage.Documents.FindByFinished(true).Count == 0, designer.TimeoutExport + 60);
            Console.WriteLine("Outgoing file " + designer.ExchangeFileOut + ":");
            Console.WriteLine(File.ReadAllText(Path.Combine(folder, designer.ExchangeFileOut)));
            server.Dispose();
        }

        /// <summary>
        /// Checks done before each 100 ms sleep, so it returns at once if done is already true. It
        /// makes at most seconds × 10 checks (for example, 120 gives 1200) and returns quietly on
        /// timeout, so the caller cannot tell a timeout from success.
        /// </summary>
        static void WaitFor(Func<bool> done, int seconds)
        {
            for (int i = 0; i < seconds * 10 && !done(); i++)
            {
                Thread.Sleep(100);
            }
        }
    }
}
