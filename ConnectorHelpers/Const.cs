/*
 * Shared constants: the record prefixes and semicolon field positions used to read and write
 * exchange files, plus the integer log levels that Log.Write maps to NLog levels.
 */
namespace ConnectorHelpers {
    public static class Const {
        public const string PREFIX_DOC_HEADER = "I";
        public const string PREFIX_DOC_PRODUCT = "P";
        public const string PREFIX_DOC_BODY = "II";
        public const string PREFIX_DOC_INVENTORY = "IV";
        public const string PREFIX_DOC_STORE_CELL = "C";
        /// <summary>
        /// Field 0 of every line holds the record prefix, which decides how the rest of the line is
        /// read.
        /// </summary>
        public const int INDEX_PREFIX = 0;
        public const int INDEX_DOC_NUMBER = 1;
        public const int INDEX_DOC_PARTNER_NAME = 2;
        public const int INDEX_DOC_TYPE = 3;
        public const int INDEX_DOC_BARCODE_REF = 5;
        public const int INDEX_DOC_ADDRESS = 6;
        /// <summary>
        /// Positions in a P product line. GetIncomingInvoices also reads name, price, address and
        /// reference at these positions from the line just before each II line.
        /// </summary>
        public const int INDEX_PROD_BARCODE = 1;
        public const int INDEX_PROD_NAME = 2;
        public const int INDEX_PROD_PRICE = 3;
        public const int INDEX_PROD_QUANTITY = 4;
        public const int INDEX_BODY_BARCODE = 2;
        public const int INDEX_BODY_QUANTITY = 3;
        public const int INDEX_BODY_DOC_TYPE = 4;
        public const int INDEX_DOC_PREFIX = 0;

        /// <summary>
        /// Log.Write treats any other number as Info.
        /// </summary>
        public const int LOGGER_LEVEL_DEBUG = 0;
        public const int LOGGER_LEVEL_INFO = 1;
        public const int LOGGER_LEVEL_WARNING = 2;
        public const int LOGGER_LEVEL_ERROR = 3;
        public const int LOGGER_LEVEL_FATAL_ERROR = 4;
    }
}
