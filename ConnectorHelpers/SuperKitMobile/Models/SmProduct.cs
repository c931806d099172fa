/*
 * One product record. DocNumber is filled only for invoice body lines and is empty for plain P
 * lines.
 */
namespace ConnectorHelpers.SuperKitMobile.Models {
    public class SmProduct {
        public string Barcode { get; set; }
        public string Name { get; set; }
        public decimal Price { get; set; }
        public decimal Quantity { get; set; }
        public string BarcodeRef { get; set; }
        public string Address { get; set; }
        public string DocNumber { get; set; }
    }
}
