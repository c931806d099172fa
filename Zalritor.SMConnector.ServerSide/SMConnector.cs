/*
 * Connects a file-based exchange to the mobile document server in both directions. Incoming
 * product and invoice files are watched by an SMFileKeeper, which calls back into three loaders
 * that write products, price rows and documents into server storage in batches of at most 1000
 * products. A background export loop regularly collects finished documents of the three configured
 * types, writes them to the outgoing file and removes them from the server. Both background tasks
 * start only after Initialize is called, so every exchange setting must be assigned before that
 * call. Dispose stops the loop and the watcher.
 */
using Alnotor.Connectivity;
using Alnotor.DataCollection.Serialization;
using Alnotor.DataCollection.Xml;
using Alnotor.Licensing;
using Alnotor.MobileSMARTS;
using Alnotor.Warehouse;
using ConnectorHelpers;
using ConnectorHelpers.Keeper;
using ConnectorHelpers.SuperKitMobile;
using ConnectorHelpers.SuperKitMobile.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Zalritor.SMConnector.ServerSide
{
    /// <summary>
    /// Holds its exchange settings as plain properties. The constructor's background task reads
    /// them only after Initialize, which makes Initialize the point from which the settings are
    /// live.
    /// </summary>
    public class SMConnector : IConnector, IDisposable
    {
        /// <summary>
        /// Set by Initialize and cleared by Dispose. The constructor's task polls it to know when
        /// it may read the settings.
        /// </summary>
        private bool _initialized;
        private string _id;
        private TimeoutBehavaior _timeoutBehavaior;

        private string _priceChekTypeDocument;
        private string _inventoryTypeDocument;
        private string _invoiceTypeDocument;
        private string _storeId;
        private string _userId;
        private string _measureName;
        private int _timeoutExport;
        /// <summary>
        /// Checked once per pass by the export loop; after Dispose sets it, the loop exits at the
        /// start of its next pass rather than at once.
        /// </summary>
        private bool cancel;

        /// <summary>
        /// The directory and the two file names are used for both watching and exporting. If the
        /// directory or the inbound name is empty, nothing is watched; if the directory or the
        /// outbound name is empty, every export method skips its work.
        /// </summary>
        private string _exchangeDirPath;
        private string _exchangeFileIn;
        private string _exchangeFileOut;

        /// <summary>
        /// Controls LogWrite only; the constructor's own Log.Write calls and the logger setup
        /// ignore it.
        /// </summary>
        private bool _isLogging;

        /// <summary>
        /// Watches the inbound file and raises the three load callbacks; it is disposed in Dispose.
        /// </summary>
        private SMFileKeeper _keeper = new SMFileKeeper();
        public bool IsSupportDeviceInfoInArgs { get; } = true;

        /// <summary>
        /// Sets up the log file at construction, then defers all real work to a thread-pool task,
        /// because the settings are not yet assigned when the host creates the object.
        /// </summary>
        public SMConnector()
        {
            cancel = false;
            // Logs go to a per-day file in a subfolder beside the configured log path; the
            // ${shortdate} token is left for the logger to expand.
            Log.Init(Path.Combine(Path.GetDirectoryName(PathConfiguration.LogPath), "logs\\connectors\\sm\\${shortdate}.log"));
            ThreadPool.QueueUserWorkItem(x =>
            {
                Log.Write($"Ожидание инициализации сервера...", Const.LOGGER_LEVEL_INFO);
                // Polls every 200 ms until Initialize sets the flag. The settings read below are
                // the values present at that moment, so changing ExchangeDirPath or ExchangeFileIn
                // later will not start watching.
                while (!_initialized)
                {
                    Thread.Sleep(200);
                }
                Log.Write($"Инициализация сервера завершена", Const.LOGGER_LEVEL_INFO);

                if (!_isLogging)
                {
                    Log.Write($"Регистрация событий отключена", Const.LOGGER_LEVEL_INFO);
                }
                //мониторинг loc/inp
                if (!string.IsNullOrEmpty(_exchangeDirPath) && !string.IsNullOrEmpty(_exchangeFileIn))
                {
                    // The three callbacks are passed in the order inventory, price check, invoice,
                    // matching the keeper's StartWatch parameters.
                    _keeper.StartWatch(_exchangeDirPath, _exchangeFileIn, onInventoryLoad, onCheckPriceLoad, onInvoiceIncomingLoad);
                }

                // The export loop starts whether or not the watcher was started; the export
                // methods do their own check for an empty directory or outbound name.
                StartExportThreads();
            });
        }

        /// <summary>
        /// Routes optional log messages through the isLogging switch. Priority defaults to the info
        /// level.
        /// </summary>
        private void LogWrite(string text, int priority = Const.LOGGER_LEVEL_INFO)
        {
            if (!_isLogging)
            {
                return;
            }
            Log.Write(text, priority);
        }
        public string Id
        {
            get => _id;
            set
            {
                _id = value;
            }
        }

        /// <summary>
        /// Only flips the flag. The constructor's waiting task then starts watching and exporting
        /// within about 200 ms.
        /// </summary>
        public void Initialize()
        {
            _initialized = true;
        }

        public bool Initialized => _initialized;

        public bool Enabled
        {
            get;
            set;
        }

        public object InvokeMethod(string methodName, object[] args)
        {
            switch (methodName)
            {
                case "GetDocuments":
                case "GetDocument":
                default:
                    break;
            }
            return null;
        }

        public string GetGuid(object objRef)
        {
            throw new NotImplementedException();
        }

        public void CheckLicenseLimitations(List<LicenseExternalSystem> supportedSystems)
        {
            throw new NotImplementedException();
        }

        public int Timeout { get; set; }

        public TimeoutBehavaior TimeoutBehavaior
        {
            get => _timeoutBehavaior;
            set => _timeoutBehavaior = value;
        }

        public string ExchangeDirPath {
            get => _exchangeDirPath;
            set => _exchangeDirPath = value;
        }

        public string ExchangeFileIn {
            get => _exchangeFileIn;
            set => _exchangeFileIn = value;
        }

        public string ExchangeFileOut {
            get => _exchangeFileOut;
            set => _exchangeFileOut = value;
        }

        public string PriceChekTypeDocument {
            get => _priceChekTypeDocument;
            set => _priceChekTypeDocument = value; 
        }

        public string InventoryTypeDocument {
            get => _inventoryTypeDocument;
            set => _inventoryTypeDocument = value;
        }
        public string InvoiceTypeDocument { 
            get => _invoiceTypeDocument;
            set => _invoiceTypeDocument = value;
        }

        public string StoreId { 
            get => _storeId;
            set => _storeId = value;
        }
        public string UserId { 
            get => _userId;
            set => _userId = value;
        }

        public string MeasureName { 
            get => _measureName;
            set => _measureName = value;
        }

        public int TimeoutExport { 
            get => _timeoutExport;
            set => _timeoutExport = value;
        }

        public bool isLogging { 
            get => _isLogging;
            set => _isLogging = value;
        }

        /// <summary>
        /// Formats the assembly version as Major.Minor.Build, for example 1.4.2 for version
        /// 1.4.2.0.
        /// </summary>
        public string Version => typeof(SMConnector).Assembly.GetName().Version is var v ? $"{v.Major}.{v.Minor}.{v.Build}" : "?";

        public bool IsSelfTimeoutBehavior => throw new NotImplementedException();

        /// <summary>
        /// Loads price-check products in two parallel streams: products go to the product book, and
        /// one price row per product goes to the price table. Both are flushed together in batches.
        /// </summary>
        private void onCheckPriceLoad(List<SmProduct> smProducts)
        {
            var serializer = new XmlSerializer();
            var rows = new RowCollection();
            var products = new ProductCollection();
            var i = 0;
            LogWrite("Обработка контроля цен...");

            LogWrite($"Начало асинхронной загрузки товаров...");
            // The storage object is disposed after the table upload is closed in the finally block
            // below.
            using (DataStorage storage = DataStorage.CreateDataStorageForInternal())
            {
                //persist product book to directory;
                ProductsBookAsync.BeginPersist(PathConfiguration.DocumentsPath, true, true, false);

                string tableName = "Цены";
                // The table upload is opened before the try so that the finally block always has
                // an open upload to close.
                storage.BeginUploadTable(tableName, true);

                try
                {
                    foreach (var p in smProducts)
                    {
                        // A blank or whitespace barcode gets a fresh GUID as the product id. The
                        // packing id and BasePackingId still take the raw barcode, so such
                        // products share a blank packing id.
                        var id = string.IsNullOrEmpty( p.Barcode.Trim()) ? Guid.NewGuid().ToString(): p.Barcode;
                        var product = CreateProduct(id, p.Barcode, p.Name);
                        product.SetField("Цена", p.Price);
                        products.Add(product);

                        var priceRow = CreatePriceRow(product.Id, p.Price);
                        rows.Add(priceRow);

                        // Flushes when the current batch reaches 1000 or the last product has been
                        // added. With 2500 products the flushes carry 1000, 1000 and 500. An empty
                        // list never flushes, but the persist session and the table upload are
                        // still opened and closed.
                        if ((++i == smProducts.Count) || products.Count >= 1000)
                        {
                            ProductsBookAsync.AddProducts(products);
                            products = new ProductCollection();

                            var xmlData = serializer.Serialize(rows);
                        
                            storage.UploadTableRows(tableName, xmlData);
                            rows = new RowCollection();
                        }
                    
                    
                    }
                }
                finally
                {
                    // EndPersist runs after every batch is added, and also when a product throws, so
                    // the persist session and the table upload never stay open.
                    ProductsBookAsync.EndPersist(false, true);

                    // Runs after EndPersist, so the table upload is closed even when persisting
                    // throws on its way out.
                    storage.EndUploadTable(tableName);
                }
                LogWrite($"Загружено товаров {smProducts.Count}");
            }
        }

        /// <summary>
        /// Same batching as the price check, but only fills the product book; no price rows or
        /// documents are created.
        /// </summary>
        private void onInventoryLoad(List<SmProduct> smProducts)
        {
            using (DataStorage storage = DataStorage.CreateDataStorageForInternal())
            {
                LogWrite("Обработка инвентаризации...");
                LogWrite($"Начало асинхронной загрузки товаров...");
                //persist product book to directory;
                ProductsBookAsync.BeginPersist(PathConfiguration.DocumentsPath, true, true, false);

                ProductCollection products = new ProductCollection();
                var i = 0;
                try
                {
                    foreach (var p in smProducts)
                    {
                        var id = string.IsNullOrEmpty(p.Barcode.Trim()) ? Guid.NewGuid().ToString() : p.Barcode;
                        var product = CreateProduct(id, p.Barcode, p.Name);
                        products.Add(product);
                        // With 1000 products there is one flush, since the count reaches 1000 on
                        // the last item. With 1001 products there are two flushes, of 1000 and 1.
                        if ((++i == smProducts.Count) || products.Count >= 1000)
                        {
                            ProductsBookAsync.AddProducts(products);
                            products = new ProductCollection();
                        }
                    }
                }
                finally
                {
                    ProductsBookAsync.EndPersist(false, true);
                }

                LogWrite($"Загружено товаров {smProducts.Count}");
            }
        }

        /// <summary>
        /// Builds one document per incoming invoice and stores all of them in a single call at the
        /// end. If the loop throws, no documents from this file are stored, although products
        /// already flushed stay in the book.
        /// </summary>
        private void onInvoiceIncomingLoad(List<SmInvoiceIncoming> documents)
        {
            var serializer = new XmlSerializer();
            
            using (DataStorage storage = DataStorage.CreateDataStorageForInternal())
            {
                DocumentCollection documentCollection = new DocumentCollection();
                foreach (var smDoc in documents)
                {
                    var now = DateTime.Now;
                    // The document id is the invoice number. The display name embeds the current
                    // local time, formatted by the current culture, together with the partner
                    // name.
                    var doc = DocumentCreate(_invoiceTypeDocument, smDoc.Number, $"{smDoc.Number} от {now} {smDoc.PartnerName}", $"Загружено из СуперМаг, контрагент {smDoc.PartnerName}");
                    var products = new ProductCollection();

                    //persist product book to directory;
                    ProductsBookAsync.BeginPersist(PathConfiguration.DocumentsPath, true, true, false);
                    // Each invoice opens its own persist session, and it is closed with
                    // EndPersist(true, true) rather than the (false, true) used by the other
                    // loaders.
                    var i = 0;
                    try
                    {
                        foreach (var p in smDoc.Items)
                        {
                            // The product is built inline with the same fields as CreateProduct,
                            // including the blank-barcode rule that swaps in a GUID id.
                            var id = string.IsNullOrEmpty(p.Barcode.Trim()) ? Guid.NewGuid().ToString() : p.Barcode;
                            var product = new Product()
                            {
                                Barcode = p.Barcode,
                                Id = id,
                                Name = p.Name,
                                BasePackingId = p.Barcode
                            };
                            product.SetPackings(new PackingCollection()
                            {
                                new Packing()
                                {
                                    Id = p.Barcode,
                                    Name=_measureName
                                }
                            });

                            products.Add(product);

                            // The item's ProductId is the same id as the product's, so a
                            // blank-barcode item points to the GUID-keyed product created just
                            // above.
                            var documentItem = new DocumentItem()
                            {
                                ProductId = id,
                                ProductName = p.Name,
                                DeclaredQuantity = p.Quantity,
                                PackingId = p.Barcode,
                            };

                            documentItem.SetField("Цена", p.Price);

                            doc.DeclaredItems.Add(documentItem);

                            // Batching counts per invoice: i restarts at zero for each document
                            // and the end test uses that document's item count.
                            if ((++i == smDoc.Items.Count) || products.Count >= 1000)
                            {
                                ProductsBookAsync.AddProducts(products);
                                products = new ProductCollection();
                            }
                        }
                    }
                    finally
                    {
                        ProductsBookAsync.EndPersist(true, true);
                    }
                    // An invoice with no items still becomes a document with no declared items.
                    documentCollection.Add(doc);
                    
                }
                // The second argument is false and the last is an empty string; all documents
                // collected from this file are handed over in this single call.
                DataStorage.SetDocumentsInternal(documentCollection, false, "");
            }
        }

        /// <summary>
        /// Builds a row for the price table. Everything except the product id and the price is
        /// fixed, and the packing name comes from MeasureName.
        /// </summary>
        private Row CreatePriceRow(string productId, decimal price)
        {
            Row priceRow = new Row();
            priceRow.SetField("ВидЦены", "Розничная");
            priceRow.SetField("ИдНоменклатуры", productId);
            priceRow.SetField("Упаковка", _measureName);
            priceRow.SetField("Цена", price);
            priceRow.SetField("ВидЦеныВнутр", 1);
            priceRow.SetField("Валюта", "RUB");
            return priceRow;
        }

        /// <summary>
        /// Each product gets exactly one packing, keyed by its barcode and named with MeasureName,
        /// and that packing is set as its base packing.
        /// </summary>
        private Product CreateProduct(string id, string barcode, string name)
        {
            var product = new Product()
            {
                Barcode = barcode,
                Id = id,
                Name = name,
                BasePackingId = barcode
            };
            product.SetPackings(new PackingCollection()
            {
                new Packing()
                {
                    Id = barcode,
                    Name=_measureName
                }
            });
            return product;
        }

        /// <summary>
        /// Both creation and last-change dates take the same timestamp. The warehouse and the
        /// assigned user come from StoreId and UserId, so these must be set before any load.
        /// </summary>
        private Document DocumentCreate(string typeDocument, string number, string name, string description)
        {
            var now = DateTime.Now;
            var doc = new Document()
            {
                DocumentTypeName = typeDocument,
                CreateDate = now,
                Description = description,
                Id = number,
                LastChangeDate = now,
                WarehouseId = _storeId, //WarehouseId - идентификатор склада, к которому привязан документ.
                Appointment = _userId,//Appointment назначенный пользователь (необходимо указать имя для корректного отображения в офисе)
                Name = name,
                AutoAppointed = true
            };
            return doc;
        }

        /// <summary>
        /// Runs the export cycle on a thread-pool task that loops until cancel is set.
        /// </summary>
        private void StartExportThreads()
        {
            LogWrite($"Запуск потока экспорта документов...");

            ThreadPool.QueueUserWorkItem(x =>
            {
                // The throw and catch only turn the cancel flag into a break. No other exception
                // is handled at this level.
                while (true)
                {
                    try
                    {
                        if (cancel)
                        {
                            throw new OperationCanceledException();
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        LogWrite("Поток экспорта остановлен в связи заверешнием работы сервера либо вручную!");
                        break;
                    }
                    
                    // The list of finished documents is fetched once per pass and shared by all
                    // three exports. Each export filters it by its own type name.
                    var allFinishedDocuments = DocumentStorage.Documents.FindByFinished(true);

                    // Exports run in a fixed order: inventory, then price check, then invoice. All
                    // three write to the same outbound path.
                    ExportInventory(allFinishedDocuments);
                    ExportPriceCheck(allFinishedDocuments);
                    ExportInvoice(allFinishedDocuments);

                    // The pause is TimeoutExport seconds with a floor of 10. A setting of 0 or 5
                    // gives 10 seconds, and 30 gives 30 seconds.
                    Thread.Sleep(Math.Max(_timeoutExport, 10) * 1000);
                }
            });
        }
        /// <summary>
        /// Turns every item of finished price-check documents into an SmProduct carrying the new
        /// price, writes them out, then removes those documents from the server.
        /// </summary>
        private void ExportPriceCheck(DocumentCollection allDocuments)
        {
            if (!string.IsNullOrEmpty(_exchangeDirPath) && !string.IsNullOrEmpty(_exchangeFileOut))
            {
                // Documents are matched by exact type name, so a null or unmatched
                // PriceChekTypeDocument exports nothing.
                var exportDocumentsCheckPrice = allDocuments
                                    .Where(x => x.DocumentTypeName == _priceChekTypeDocument)
                                    .ToList();

                try
                {
                    // Price is read from the item's "НоваяЦена" field and cast straight to decimal, so
                    // the whole query throws when an item lacks that field. The throw is caught and
                    // logged below, and the documents stay for the next pass.
                    var smProducts = exportDocumentsCheckPrice.SelectMany(s => s.CurrentItems)
                        .Select(item => new SmProduct()
                        {
                            Barcode = item.ProductBarcode,
                            DocNumber = "",
                            Name = item.ProductName,
                            Quantity = item.CurrentQuantity,
                            Price = (decimal)(item.Fields.FirstOrDefault(x => x.FieldName == "НоваяЦена")?.Value)
                        }).ToList();

                    // Documents are removed only after the save returns. A failed save is logged
                    // by the catch and leaves the documents for the next pass. Documents whose
                    // items are all empty are not removed either, since the count is then zero.
                    if (smProducts.Count > 0)
                    {
                        LogWrite($"Экспорт документов переоценки, всего позиций: {smProducts.Count}");
                        SuperKitMobileHelper.SavePriceCheck(Path.Combine(_exchangeDirPath, _exchangeFileOut), smProducts);
                        LogWrite("Документы успешно экспортированы");
                        LogWrite($"Удаление документов с сервера mobileSmarts ({exportDocumentsCheckPrice.Count()})...");
                        foreach (var doc in exportDocumentsCheckPrice)
                        {
                            DocumentStorage.RemoveDocument(doc);
                        }
                        LogWrite("Все документы успешно удалены");
                        foreach (var doc in exportDocumentsCheckPrice)
                        {
                            DocumentStorage.RemoveDocument(doc);
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogWrite(ex.Message, Const.LOGGER_LEVEL_ERROR);
                }
            }
        }

        /// <summary>
        /// Exports the current quantities of finished inventory documents as one flat product list
        /// with no document numbers, then removes those documents.
        /// </summary>
        private void ExportInventory(DocumentCollection allDocuments)
        {
            if (!string.IsNullOrEmpty(_exchangeDirPath) && !string.IsNullOrEmpty(_exchangeFileOut))
            {
                var exportDocumentsInventory = allDocuments
                                    .Where(x => x.DocumentTypeName == _inventoryTypeDocument)
                                    .ToList();

                // The projection is built before the try, so only the save and the removal are
                // covered by the catch below.
                var smProducts = exportDocumentsInventory.SelectMany(s => s.CurrentItems)
                    .Select(item => new SmProduct()
                    {
                        Barcode = item.ProductBarcode,
                        DocNumber = "",
                        Name = item.ProductName,
                        Quantity = item.CurrentQuantity,
                    }).ToList();

                try
                {
                    // With no items there is no save and no removal, so finished inventory
                    // documents with empty item lists stay on the server.
                    if (smProducts.Count > 0)
                    {
                        LogWrite($"Экспорт документов инвентаризации, всего позиций: {smProducts.Count}");
                        SuperKitMobileHelper.SaveInventory(Path.Combine(_exchangeDirPath, _exchangeFileOut), smProducts);
                        LogWrite("Документы успешно экспортированы");
                        LogWrite($"Удаление документов с сервера mobileSmarts ({exportDocumentsInventory.Count()})...");
                        foreach (var doc in exportDocumentsInventory)
                        {
                            DocumentStorage.RemoveDocument(doc);
                        }
                        LogWrite("Все документы успешно удалены");
                    }
                }
                catch (Exception ex)
                {
                    LogWrite(ex.Message, Const.LOGGER_LEVEL_ERROR);
                }
            }
        }

        /// <summary>
        /// Unlike the other two exports, this keeps document structure. Each finished invoice
        /// document becomes one SmInvoiceIncoming whose number is the document id and whose lines
        /// are its current items.
        /// </summary>
        private void ExportInvoice(DocumentCollection allDocuments)
        {
            if (!string.IsNullOrEmpty(_exchangeDirPath) && !string.IsNullOrEmpty(_exchangeFileOut))
            {
                var exportDocumentsInvoice = allDocuments
                    .Where(x => x.DocumentTypeName == _invoiceTypeDocument)
                    .ToList();

                // Every exported invoice is given the VendorInvoice type, whatever the incoming
                // document was.
                var smDocuments = exportDocumentsInvoice
                    .Select(s => new SmInvoiceIncoming()
                    {
                        Number = s.Id,
                        TypeInvoice = InvoiceType.VendorInvoice,
                        Items = s.CurrentItems
                            .Select(item => new SmProduct()
                            {
                                Barcode = item.ProductBarcode,
                                DocNumber = "",
                                Name = item.ProductName,
                                Quantity = item.CurrentQuantity,
                            }).ToList()
                    })
                    .ToList();
                
                try
                {
                    if (smDocuments.Count > 0)
                    {
                        LogWrite($"Экспорт документов поступления, всего позиций: {smDocuments.Count}");
                        // The count logged above is the number of documents, not the number of
                        // lines; a document with no items is still exported here.
                        SuperKitMobileHelper.SaveInvoice(Path.Combine(_exchangeDirPath, _exchangeFileOut), smDocuments);
                        LogWrite("Документы поступления успешно экспортированы");
                        LogWrite($"Удаление документов с сервера mobileSmarts ({exportDocumentsInvoice.Count()})...");
                        // Removal follows a successful save, so a save failure leaves the invoice
                        // documents for the next pass.
                        foreach (var doc in exportDocumentsInvoice)
                        {
                            DocumentStorage.RemoveDocument(doc);
                        }
                        LogWrite("Все документы успешно удалены");
                    }
                }
                catch (Exception ex)
                {
                    LogWrite(ex.Message, Const.LOGGER_LEVEL_ERROR);
                }
            }
        }

        /// <summary>
        /// Signals shutdown to the background tasks and stops file watching. It does not wait for
        /// an export pass in progress.
        /// </summary>
        public void Dispose()
        {
            LogWrite("Освобождение ресурсов и завершение задач...");
            // The export loop reads this flag at the start of its next pass, which can be up to
            // one sleep interval later.
            cancel = true;
            _initialized = false;
            // The keeper is created in its field initializer; the null check also covers a case
            // where it was not created.
            _keeper?.Dispose();
        }
    }
}
