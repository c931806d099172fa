/*
 * Maps .NET types to SQLite column types and back. The mapping loses detail, so a round trip
 * widens types: int goes to INTEGER and comes back as long, float or decimal comes back as double,
 * and DateTime goes to TEXT and comes back as string.
 */
using System;

namespace Alnotor.Infrastructure.Statistics.Storage.SQLite
{
    /// <summary>
    /// Maps .NET types to SQLite column types and back.
    /// </summary>
    public static class SQLiteTypeHelper
    {
        public static string GetSQLiteType(Type type)
        {
            // A missing type is stored as TEXT, like any type the switch does not list.
            if (type == null)
            {
                return "TEXT";
            }
            // A nullable type such as int? maps like its underlying type, giving INTEGER.
            type = Nullable.GetUnderlyingType(type) ?? type;
            // Checked before the switch because byte[] has TypeCode.Object and would otherwise
            // fall through to TEXT.
            if (type == typeof(byte[]))
            {
                return "BLOB";
            }
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Boolean:
                case TypeCode.Byte:
                case TypeCode.SByte:
                case TypeCode.Int16:
                case TypeCode.UInt16:
                case TypeCode.Int32:
                case TypeCode.UInt32:
                case TypeCode.Int64:
                case TypeCode.UInt64:
                    return "INTEGER";
                case TypeCode.Single:
                case TypeCode.Double:
                case TypeCode.Decimal:
                    return "REAL";
                default:
                    return "TEXT";
            }
        }

        public static Type GetRealType(string sqliteType)
        {
            // A null name counts as empty and maps to string, and upper-casing lets "integer"
            // match.
            switch ((sqliteType ?? string.Empty).ToUpperInvariant())
            {
                case "INTEGER":
                    return typeof(long);
                case "REAL":
                    return typeof(double);
                case "BLOB":
                    return typeof(byte[]);
                default:
                    return typeof(string);
            }
        }
    }
}
