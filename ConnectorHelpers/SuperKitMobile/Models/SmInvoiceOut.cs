/*
 * Declares an empty class with no members.
 */
namespace ConnectorHelpers.SuperKitMobile.Models {
    public class SmInvoiceOut {
    }
}
