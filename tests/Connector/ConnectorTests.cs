using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using Alnotor.Connectivity;
using Alnotor.MobileSMARTS;
using Alnotor.Warehouse;
using Xunit;
using DesignerConnector = Alnotor.Connectivity.EvoConnectorClient.SMConnector;
using ServerConnector = Zalritor.SMConnector.ServerSide.SMConnector;

namespace Alnotor.Tests.Connector
{
    public class ConnectorTests : IDisposable
    {
        private readonly TempFolder _folder = new TempFolder();
        private ServerConnector _server;

        public ConnectorTests()
        {
            // DocumentStorage.Documents is static, so it is emptied before each test. The paths
            // point the connector's logs and documents into this test's folder.
            DocumentStorage.Documents.Clear();
            PathConfiguration.LogPath = _folder.File("Logs");
            PathConfiguration.DocumentsPath = _folder.File("Documents");
        }

        public void Dispose()
        {
            _server?.Dispose();
            _folder.Dispose();
        }

        /// <summary>
        /// Starts the server half with the designer half's settings, as the platform does.
        /// </summary>
        private void Start(bool logging = true)
        {
            // Carry copies each readable designer property to the writable server property of the
            // same name, parsing a string into an enum property by member name. Initialize then
            // starts the server half with those values.
            var designer = new DesignerConnector { ExchangeDirPath = _folder.Path, ExchangeFileIn = "in.txt", ExchangeFileOut = "out.txt", isLogging = logging };
            _server = new ServerConnector();
            ConnectorSettings.Carry(designer, _server);
            _server.Initialize();
        }

        private string LogText()
        {
            // Today's log under logs/connectors/sm in the exchange folder is waited for, since the
            // connector may not have written it yet.
            string log = Path.Combine(_folder.Path, "logs", "connectors", "sm", DateTime.Now.ToString("yyyy-MM-dd") + ".log");
            WaitFor(() => File.Exists(log));
            return File.ReadAllText(log);
        }

        /// <summary>
        /// Polls up to 200 times, 50 ms apart (about 10 seconds), then asserts the condition once
        /// more. A condition that is never met therefore fails the test instead of letting it go
        /// on.
        /// </summary>
        internal static void WaitFor(Func<bool> done)
        {
            for (int i = 0; i < 200 && !done(); i++)
            {
                Thread.Sleep(50);
            }
            Assert.True(done());
        }

        [Fact]
        public void Import_FillsTheProductBookThePricesAndTheInvoiceDocuments()
        {
            // Both P lines with an empty price fill the book, and the priced one also adds a price
            // row. The four-field P line just before the II line gives that item of invoice IMP-1
            // its name and price.
            File.WriteAllLines(_folder.File("in.txt"), new[]
            {
                "P;2000000000011;Хлеб;;3",
                "P;2000000000028;Сыр;249.50;1",
                "I;IMP-1;ООО Ромашка;0",
                "P;2000000000035;Молоко;89.90",
                "II;IMP-1;2000000000035;12"
            });

            Start();

            // The connector deletes in.txt once it has handled it, so the checks wait for that
            // first.
            WaitFor(() => !File.Exists(_folder.File("in.txt")));
            var book = ProductsBookAsync.Products;
            Assert.Equal("Хлеб", book.Single(x => x.Id == "2000000000011").Name);
            Assert.Equal("шт", book.Single(x => x.Id == "2000000000028").Packings.Single().Name);
            // Table rows are kept as the XML text of each upload, so the price row is found by
            // searching that text.
            Assert.Contains(DataStorage.GetTableRows("Цены"), x => x.Contains("2000000000028") && x.Contains("249.50"));
            Document invoice = DocumentStorage.Documents.Single(x => x.Id == "IMP-1");
            Assert.Equal("Поступление", invoice.DocumentTypeName);
            // The type and appointment match the designer defaults InvoiceTypeDocument and UserId.
            Assert.Equal("оператор", invoice.Appointment);
            DocumentItem item = invoice.DeclaredItems.Single();
            Assert.Equal(new object[] { "2000000000035", "Молоко", 12m }, new object[] { item.ProductId, item.ProductName, item.DeclaredQuantity });
            Assert.Equal(89.90m, item.Fields.Single(x => x.FieldName == "Цена").Value);
            Assert.Contains("Обработка контроля цен...", LogText());
        }

        [Fact]
        public void Export_WritesTheFinishedDocumentsToTheOutgoingFileAndRemovesThem()
        {
            // Three finished documents, one of each kind, plus an unfinished one that must stay in
            // storage.
            var inventory = new Document { Id = "EXP-INV", DocumentTypeName = "Инвентаризация", Finished = true };
            inventory.CurrentItems.Add(new DocumentItem { ProductBarcode = "111", CurrentQuantity = 4 });
            var priceCheck = new Document { Id = "EXP-PRC", DocumentTypeName = "Переоценка", Finished = true };
            var priced = new DocumentItem { ProductBarcode = "222", CurrentQuantity = 1 };
            priced.SetField("НоваяЦена", 15.5m);
            priceCheck.CurrentItems.Add(priced);
            var invoice = new Document { Id = "EXP-1", DocumentTypeName = "Поступление", Finished = true };
            invoice.CurrentItems.Add(new DocumentItem { ProductBarcode = "333", CurrentQuantity = 7 });
            var open = new Document { Id = "EXP-OPEN", DocumentTypeName = "Инвентаризация" };
            DataStorage.SetDocumentsInternal(new DocumentCollection { inventory, priceCheck, invoice, open }, false, "");

            Start();

            // Export runs on the connector's own thread, so the test waits until only one document
            // is left.
            WaitFor(() => DocumentStorage.Documents.Count == 1);
            Assert.Equal("EXP-OPEN", DocumentStorage.Documents.Single().Id);
            Assert.Equal(new[] { "P;111;4", "C;222;15.5", "I;EXP-1;0", "II;EXP-1;0;333;7;;" }, File.ReadAllLines(_folder.File("out.txt")));
        }

        [Fact]
        public void Export_APriceCheckItemWithoutANewPrice_StaysAndTheOtherExportsGoOn()
        {
            var priceCheck = new Document { Id = "EXP-PRC", DocumentTypeName = "Переоценка", Finished = true };
            priceCheck.CurrentItems.Add(new DocumentItem { ProductBarcode = "222", CurrentQuantity = 1 });
            var invoice = new Document { Id = "EXP-1", DocumentTypeName = "Поступление", Finished = true };
            invoice.CurrentItems.Add(new DocumentItem { ProductBarcode = "333", CurrentQuantity = 7 });
            DataStorage.SetDocumentsInternal(new DocumentCollection { priceCheck, invoice }, false, "");

            Start();

            // The price check without НоваяЦена stays and writes nothing, while the invoice is
            // still exported and removed.
            WaitFor(() => DocumentStorage.Documents.Count == 1);
            Assert.Equal("EXP-PRC", DocumentStorage.Documents.Single().Id);
            Assert.Equal(new[] { "I;EXP-1;0", "II;EXP-1;0;333;7;;" }, File.ReadAllLines(_folder.File("out.txt")));
        }

        [Fact]
        public void WithLoggingOff_OnlyTheStartIsLogged_AndDisposeStopsTheWatch()
        {
            File.WriteAllLines(_folder.File("in.txt"), new[] { "P;2000000000042;Кефир;;1" });

            Start(logging: false);
            WaitFor(() => !File.Exists(_folder.File("in.txt")));
            // Clearing the field keeps the test's Dispose from disposing the server a second time.
            _server.Dispose();
            _server = null;
            File.WriteAllLines(_folder.File("in.txt"), new[] { "P;2000000000059;Сок;;1" });
            // There is nothing to poll for here, so a fixed wait gives a still-running watch time
            // to pick up the second file.
            Thread.Sleep(1500);

            string log = LogText();
            Assert.Contains("Регистрация событий отключена", log);
            Assert.DoesNotContain("Обработка инвентаризации", log);
            Assert.True(File.Exists(_folder.File("in.txt")));
            Assert.DoesNotContain(ProductsBookAsync.Products, x => x.Id == "2000000000059");
        }

        [Fact]
        public void Designer_ShowsItsSettingsWithTheirDefaults()
        {
            var connector = new DesignerConnector();
            // Only properties marked browsable are returned, which hides Initialized and Timeout.
            PropertyDescriptorCollection shown = TypeDescriptor.GetProperties(connector, new Attribute[] { BrowsableAttribute.Yes });

            Assert.Null(shown["Initialized"]);
            Assert.Null(shown["Timeout"]);
            Assert.Equal("Каталог обмена", shown["ExchangeDirPath"].DisplayName);
            Assert.True(shown["Version"].IsReadOnly);
            Assert.Equal(
                new object[] { "Поступление", "Инвентаризация", "Переоценка", "1", "оператор", "шт", 30, true, "Abort", "1.0.0" },
                new[] { "InvoiceTypeDocument", "InventoryTypeDocument", "PriceChekTypeDocument", "StoreId", "UserId", "MeasureName", "TimeoutExport", "isLogging", "TimeoutBehavaior", "Version" }
                    .Select(name => shown[name].GetValue(connector)));
        }

        [Fact]
        public void Designer_TakesATimeoutBehaviourByMemberNameAndRefusesAnUnknownOne()
        {
            // The setter matches the member name regardless of case and stores it in its declared
            // spelling. An unknown name throws and leaves the earlier value.
            var connector = new DesignerConnector { TimeoutBehavaior = "continue" };

            Assert.Equal("Continue", connector.TimeoutBehavaior);
            Assert.Throws<ArgumentException>(() => connector.TimeoutBehavaior = "later");
            Assert.Equal("Continue", connector.TimeoutBehavaior);
        }
    }
}
