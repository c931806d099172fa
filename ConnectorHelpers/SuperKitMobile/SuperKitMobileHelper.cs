using ConnectorHelpers.SuperKitMobile.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace ConnectorHelpers.SuperKitMobile {
    /// <summary>
    /// One split line. Index is its zero-based position in the file, used to reach the line before
    /// an invoice body line.
    /// </summary>
    public struct SMFileDataLine {
        public int Index { get; set; }
        public string[] Data { get; set; }
    }

    public static class SuperKitMobileHelper {
        /// <summary>
        /// Writes one P;barcode;quantity line per product. An empty list writes nothing and creates
        /// no file.
        /// </summary>
        public static void SaveInventory(string fileName, List<SmProduct> documents) {
            if (documents.Count <= 0) {
                return;
            }

            var lines = new List<string>();
            foreach (var sm in documents) {
                lines.Add(GetProductRow(Const.PREFIX_DOC_PRODUCT, sm));
            }

            WriteOutFile(fileName, lines.ToArray());
        }

        /// <summary>
        /// Writes C;barcode;price lines. A price of 12.50 gives C;&lt;barcode&gt;;12.50.
        /// </summary>
        public static void SavePriceCheck(string fileName, List<SmProduct> documents) {
            if (documents.Count <= 0) {
                return;
            }

            var lines = new List<string>();
            foreach (var sm in documents) {
                lines.Add(GetProductRow(Const.PREFIX_DOC_STORE_CELL, sm, true));
            }

            WriteOutFile(fileName, lines.ToArray());
        }

        /// <summary>
        /// Each invoice becomes an I;number;type header followed by one
        /// II;number;type;barcode;quantity;; line per item, where type is the enum number
        /// (PurchaseInvoice gives 3).
        /// </summary>
        public static void SaveInvoice(string fileName, List<SmInvoiceIncoming> documents) {
            if (documents.Count <= 0) {
                return;
            }

            var lines = new List<string>();
            foreach (var doc in documents) {
                var docType = (int)doc.TypeInvoice;
                lines.Add($"{Const.PREFIX_DOC_HEADER};{doc.Number};{docType}");
                foreach (var product in doc.Items) {
                    lines.Add($"{Const.PREFIX_DOC_BODY};{doc.Number};{docType};{product.Barcode};{product.Quantity.ToString(CultureInfo.InvariantCulture)};;");
                }
            }

            WriteOutFile(fileName, lines.ToArray());
        }

        /// <summary>
        /// Keeps P lines with at least five fields and a price above zero. P;x;name;10.5;1 is kept,
        /// while an empty or zero price belongs to GetProductsInventory. A non-numeric price throws
        /// FormatException and aborts the whole load. A missing file gives an empty list.
        /// </summary>
        public static List<SmProduct> GetProductsPriceCheck(string fileName) {
            return File.Exists(fileName)
                ? LoadSmFile(fileName)
                    .Where(x => x.Data[Const.INDEX_PREFIX] == Const.PREFIX_DOC_PRODUCT && x.Data.Length > Const.INDEX_PROD_QUANTITY && x.Data[Const.INDEX_PROD_PRICE] != "" && decimal.Parse(x.Data[Const.INDEX_PROD_PRICE], CultureInfo.InvariantCulture) > 0)
                    .Select(s => new SmProduct {
                        Address = s.Data.Length > Const.INDEX_DOC_ADDRESS ? s.Data[Const.INDEX_DOC_ADDRESS] : "",
                        Barcode = s.Data[Const.INDEX_PROD_BARCODE],
                        BarcodeRef = s.Data.Length > Const.INDEX_DOC_BARCODE_REF ? s.Data[Const.INDEX_DOC_BARCODE_REF] : "",
                        DocNumber = "",
                        Name = s.Data[Const.INDEX_PROD_NAME],
                        Price = s.Data[Const.INDEX_PROD_PRICE] == "" ? 0 : decimal.Parse(s.Data[Const.INDEX_PROD_PRICE], CultureInfo.InvariantCulture),
                        Quantity = s.Data[Const.INDEX_PROD_QUANTITY] == "" ? 0 : decimal.Parse(s.Data[Const.INDEX_PROD_QUANTITY], CultureInfo.InvariantCulture)
                    })
                    .ToList()
                : new List<SmProduct>();
        }

        /// <summary>
        /// The complement of the price-check filter: P lines with at least five fields whose price
        /// is empty or zero. P;x;name;;3 yields price 0 and quantity 3.
        /// </summary>
        public static List<SmProduct> GetProductsInventory(string fileName) {
            return File.Exists(fileName)
                ? LoadSmFile(fileName)
                    .Where(x => x.Data[Const.INDEX_PREFIX] == Const.PREFIX_DOC_PRODUCT && x.Data.Length > Const.INDEX_PROD_QUANTITY && (x.Data[Const.INDEX_PROD_PRICE] == "" || decimal.Parse(x.Data[Const.INDEX_PROD_PRICE], CultureInfo.InvariantCulture) == 0))
                    .Select(s => new SmProduct {
                        Address = s.Data.Length > Const.INDEX_DOC_ADDRESS ? s.Data[Const.INDEX_DOC_ADDRESS] : "",
                        Barcode = s.Data[Const.INDEX_PROD_BARCODE],
                        BarcodeRef = s.Data.Length > Const.INDEX_DOC_BARCODE_REF ? s.Data[Const.INDEX_DOC_BARCODE_REF] : "",
                        DocNumber = "",
                        Name = s.Data[Const.INDEX_PROD_NAME],
                        Price = s.Data[Const.INDEX_PROD_PRICE] == "" ? 0 : decimal.Parse(s.Data[Const.INDEX_PROD_PRICE], CultureInfo.InvariantCulture),
                        Quantity = s.Data[Const.INDEX_PROD_QUANTITY] == "" ? 0 : decimal.Parse(s.Data[Const.INDEX_PROD_QUANTITY], CultureInfo.InvariantCulture)
                    })
                    .ToList()
                : new List<SmProduct>();
        }

        /// <summary>
        /// Takes every P line with no length check. A P line with fewer than five fields throws
        /// IndexOutOfRangeException.
        /// </summary>
        public static List<SmProduct> GetProducts(string fileName) {
            return File.Exists(fileName)
                ? LoadSmFile(fileName)
                    .Where(x => x.Data[Const.INDEX_PREFIX] == Const.PREFIX_DOC_PRODUCT)
                    .Select(s => new SmProduct {
                        Address = s.Data.Length > Const.INDEX_DOC_ADDRESS ? s.Data[Const.INDEX_DOC_ADDRESS] : "",
                        Barcode = s.Data[Const.INDEX_PROD_BARCODE],
                        BarcodeRef = s.Data.Length > Const.INDEX_DOC_BARCODE_REF ? s.Data[Const.INDEX_DOC_BARCODE_REF] : "",
                        DocNumber = "",
                        Name = s.Data[Const.INDEX_PROD_NAME],
                        Price = s.Data[Const.INDEX_PROD_PRICE] == "" ? 0 : decimal.Parse(s.Data[Const.INDEX_PROD_PRICE], CultureInfo.InvariantCulture),
                        Quantity = s.Data[Const.INDEX_PROD_QUANTITY] == "" ? 0 : decimal.Parse(s.Data[Const.INDEX_PROD_QUANTITY], CultureInfo.InvariantCulture)
                    })
                    .ToList()
                : new List<SmProduct>();
        }

        public static List<SmInvoiceIncoming> GetIncomingInvoices(string fileName) {
            if (File.Exists(fileName)) {
                var invoices = new List<SmInvoiceIncoming>();
                var fileLines = LoadSmFile(fileName);

                var headers = fileLines.Where(x => x.Data[Const.INDEX_PREFIX] == Const.PREFIX_DOC_HEADER).GroupBy(grp => new { 
                    Number = grp.Data[Const.INDEX_DOC_NUMBER],
                    PartnerName = grp.Data[Const.INDEX_DOC_PARTNER_NAME],
                    InvoiceType = (InvoiceType)int.Parse(grp.Data[Const.INDEX_DOC_TYPE])
                });

                // A deferred query, so it is re-run for each header. Each II line takes barcode
                // and quantity from itself, and name, price, address and reference from the line
                // just before it, whose price must be numeric. An II line at index 0 would read
                // index -1 and throw.
                var products = fileLines.Where(x => x.Data[Const.INDEX_PREFIX] == Const.PREFIX_DOC_BODY)
                        .Select(line => new SmProduct {
                            Barcode = line.Data[Const.INDEX_BODY_BARCODE],
                            Quantity = decimal.Parse(line.Data[Const.INDEX_BODY_QUANTITY], CultureInfo.InvariantCulture),
                            Name = fileLines[line.Index - 1].Data[Const.INDEX_PROD_NAME],
                            Price = decimal.Parse(fileLines[line.Index - 1].Data[Const.INDEX_PROD_PRICE], CultureInfo.InvariantCulture),
                            Address = fileLines[line.Index - 1].Data.Length > Const.INDEX_DOC_ADDRESS ? fileLines[line.Index - 1].Data[Const.INDEX_DOC_ADDRESS] : "",
                            BarcodeRef = fileLines[line.Index - 1].Data.Length > Const.INDEX_DOC_BARCODE_REF ? fileLines[line.Index - 1].Data[Const.INDEX_DOC_BARCODE_REF] : "",
                            DocNumber = line.Data[Const.INDEX_DOC_NUMBER]
                        });

                foreach (var doc in headers) {
                    invoices.Add(new SmInvoiceIncoming {
                        Number = doc.Key.Number,
                        PartnerName = doc.Key.PartnerName,
                        TypeInvoice = doc.Key.InvoiceType,
                        Items = products.Where(x => x.DocNumber == doc.Key.Number).ToList()
                    });
                }

                return invoices;
            }

            return new List<SmInvoiceIncoming>();
        }

        /// <summary>
        /// Throws when the file is missing, so the public callers check existence first. A blank
        /// line splits into one empty field and matches no prefix.
        /// </summary>
        private static SMFileDataLine[] LoadSmFile(string fileName) {
            if (!System.IO.File.Exists(fileName)) {
                throw new Exception($"Файл накладной не найден! {fileName}");
            }

            return System.IO.File.ReadAllLines(fileName).Select((s, i) => new SMFileDataLine {
                Index = i,
                Data = s.Split(';')
            }).ToArray();
        }

        /// <summary>
        /// The third field is the price for price checks and the quantity otherwise, formatted with
        /// the invariant culture.
        /// </summary>
        private static string GetProductRow(string prefix, SmProduct product, bool isPriceCheck = false) {
            return $"{prefix};{product.Barcode};{(isPriceCheck ? product.Price : product.Quantity).ToString(CultureInfo.InvariantCulture)}";
        }

        /// <summary>
        /// Appends to an existing file, otherwise creates it, so repeated saves under one name
        /// accumulate lines.
        /// </summary>
        private static void WriteOutFile(string fileName, string[] lines) {
            if (File.Exists(fileName)) {
                using (var sw = new StreamWriter(fileName, true)) {
                    foreach (var line in lines) {
                        sw.WriteLine(line);
                    }
                }
            } else {
                System.IO.File.WriteAllLines(fileName, lines);
            }
        }
    }
}
