// Stand-in for the way the warehouse platform carries a connector's settings, saved in the designer,
// to the server half of the same connector.
using System;
using System.Reflection;

namespace Alnotor.Connectivity
{
    public static class ConnectorSettings
    {
        /// <summary>
        /// Sets each writable property of the server half from the designer half's property of the
        /// same name; a text setting of an enum property is parsed by member name.
        /// </summary>
        public static void Carry(IConnector designer, IConnector server)
        {
            foreach (PropertyInfo source in designer.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                PropertyInfo target = server.GetType().GetProperty(source.Name, BindingFlags.Public | BindingFlags.Instance);
                if (!source.CanRead || target == null || !target.CanWrite)
                {
                    continue;
                }
                object value = source.GetValue(designer, null);
                if (target.PropertyType.IsEnum && value is string)
                {
                    value = Enum.Parse(target.PropertyType, (string)value, true);
                }
                target.SetValue(server, value, null);
            }
        }
    }
}
