using System.IO;

namespace MobileSmartsShop15.InstallWizard.Properties
{
    /// <summary>
    /// Resources embedded in this assembly.
    /// </summary>
    internal static class Resources
    {
        /// <summary>
        /// The bytes of StatSenderUtil.exe, the statistics upload tool.
        /// </summary>
        internal static byte[] StatisticSenderUtil
        {
            get
            {
                using (Stream stream = typeof(Resources).Assembly.GetManifestResourceStream("StatSenderUtil.exe"))
                using (var bytes = new MemoryStream())
                {
                    stream.CopyTo(bytes);
                    return bytes.ToArray();
                }
            }
        }
    }
}
