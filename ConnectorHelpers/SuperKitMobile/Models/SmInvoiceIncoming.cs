using System.Collections.Generic;

namespace ConnectorHelpers.SuperKitMobile.Models {
    /// <summary>
    /// An incoming invoice rebuilt from one "I" header and its matching "II" lines.
    /// </summary>
    public class SmInvoiceIncoming {
        public string Number { get; set; }
        public string PartnerName { get; set; }
        public InvoiceType TypeInvoice { get; set; }
        public string TypeCells { get; set; }
        /// <summary>
        /// Items is always filled by the reader and may be empty when no item lines carry the
        /// invoice number.
        /// </summary>
        public List<SmProduct> Items { get; set; }
    }
}
