/*
 * Invoice kinds, stored in files as their numeric value, 0 to 4.
 */
namespace ConnectorHelpers.SuperKitMobile.Models {
    public enum InvoiceType {
        VendorInvoice,
        SalesInvoice,
        Order,
        PurchaseInvoice,
        InternalHandling
    }
}
