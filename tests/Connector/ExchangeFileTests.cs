using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ConnectorHelpers.Keeper;
using ConnectorHelpers.SuperKitMobile;
using ConnectorHelpers.SuperKitMobile.Models;
using Xunit;

namespace Alnotor.Tests.Connector
{
    public class ExchangeFileTests : System.IDisposable
    {
        private readonly TempFolder _folder = new TempFolder();

        public void Dispose()
        {
            _folder.Dispose();
        }

        private string Write(string name, params string[] lines)
        {
            string file = _folder.File(name);
            File.WriteAllLines(file, lines);
            return file;
        }

        [Fact]
        public void ProductLines_WithAPriceAreChecks_WithoutOneAreInventory_ShortOnesNeither()
        {
            // Products 1 and 2 have an empty and a zero price, so they are inventory. Product 3
            // has a price plus barcode-ref and address fields, so it is the one price check.
            // Product 4 has only four fields, and the C line lands in neither list.
            string file = Write("in.txt", "P;1;Empty;;2", "P;2;Zero;0;3", "P;3;Priced;12.5;1;REF;A-1", "P;4;Short;7", "C;5;x;1;1");

            Assert.Equal(new[] { "1", "2" }, SuperKitMobileHelper.GetProductsInventory(file).Select(x => x.Barcode));
            SmProduct priced = SuperKitMobileHelper.GetProductsPriceCheck(file).Single();
            Assert.Equal(new object[] { "3", "Priced", 12.5m, 1m, "REF", "A-1" }, new object[] { priced.Barcode, priced.Name, priced.Price, priced.Quantity, priced.BarcodeRef, priced.Address });
        }

        [Fact]
        public void InvoiceItems_AreGroupedByNumberAndTakeNameAndPriceFromTheLineBefore()
        {
            string file = Write("in.txt",
                "I;10;Vendor A;0", "I;20;Vendor B;3",
                "P;111;Milk;89.90", "II;10;111;12",
                "P;222;Bread;30", "II;20;222;5",
                "P;333;Cheese;250", "II;10;333;1");

            var invoices = SuperKitMobileHelper.GetIncomingInvoices(file);

            Assert.Equal(new[] { "10", "20" }, invoices.Select(x => x.Number));
            Assert.Equal(InvoiceType.PurchaseInvoice, invoices[1].TypeInvoice);
            Assert.Equal(new[] { "Milk:89.90:12", "Cheese:250:1" }, invoices[0].Items.Select(x => x.Name + ":" + x.Price + ":" + x.Quantity));
            Assert.Equal("Vendor B", invoices[1].PartnerName);
            // A missing file gives an empty list rather than an error.
            Assert.Empty(SuperKitMobileHelper.GetIncomingInvoices(_folder.File("missing.txt")));
        }

        [Fact]
        public void Saves_WriteTheirLineFormatsWithAPointInAnyCultureAndAppendToAnExistingFile()
        {
            string file = _folder.File("out.txt");
            var product = new SmProduct { Barcode = "111", Quantity = 2.5m, Price = 9.5m };
            CultureInfo culture = CultureInfo.CurrentCulture;
            // ru-RU writes decimals with a comma, so the expected points show the savers ignore
            // the current culture. The culture is restored in finally.
            CultureInfo.CurrentCulture = new CultureInfo("ru-RU");
            try
            {
                // Saving an empty inventory creates no file.
                SuperKitMobileHelper.SaveInventory(file, new List<SmProduct>());
                Assert.False(File.Exists(file));
                SuperKitMobileHelper.SaveInventory(file, new List<SmProduct> { product });
                SuperKitMobileHelper.SavePriceCheck(file, new List<SmProduct> { product });
                SuperKitMobileHelper.SaveInvoice(file, new List<SmInvoiceIncoming> { new SmInvoiceIncoming { Number = "7", TypeInvoice = InvoiceType.SalesInvoice, Items = new List<SmProduct> { product } } });
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }

            // All four saves append to one file. SalesInvoice is written as type 1, and each II
            // line ends with two empty fields.
            Assert.Equal(new[] { "P;111;2.5", "C;111;9.5", "I;7;1", "II;7;1;111;2.5;;" }, File.ReadAllLines(file));
        }

        [Fact]
        public void Watch_HandlesAFileThereAtStartAndOneCreatedLater_DeletingEach()
        {
            var inventories = new List<List<SmProduct>>();
            Write("in.txt", "P;1;First;;1");
            using (var keeper = new SMFileKeeper())
            {
                // A file already present is handled inside StartWatch itself, so it is counted
                // right after the call. Later files are handled asynchronously, hence the lock and
                // WaitFor.
                keeper.StartWatch(_folder.Path, "in.txt", docs => { lock (inventories) inventories.Add(docs); });
                Assert.Single(inventories);
                Assert.False(File.Exists(_folder.File("in.txt")));

                Write("in.txt", "P;2;Second;;1");

                ConnectorTests.WaitFor(() => { lock (inventories) return inventories.Count == 2; });
                Assert.Equal("Second", inventories[1].Single().Name);
                ConnectorTests.WaitFor(() => !File.Exists(_folder.File("in.txt")));
            }
        }

        [Fact]
        public void SingleKindWatch_LeavesAFileWithoutItsKindOfData()
        {
            Write("inv.txt", "I;1;Vendor;0");
            bool called = false;
            using (var keeper = new SMFileKeeper())
            {
                // The file holds only an invoice line, so the inventory watch neither calls back
                // nor deletes it.
                keeper.StartWatchInventory(_folder.Path, "inv.txt", docs => called = true);
            }

            Assert.False(called);
            Assert.True(File.Exists(_folder.File("inv.txt")));
        }
    }
}
