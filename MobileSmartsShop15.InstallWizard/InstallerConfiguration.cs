using System;
using System.Linq;
using System.Security.Cryptography;
using System.IO;
using System.Windows.Forms;
using System.Reflection;
using System.Xml.Serialization;

namespace MobileSmartsShop15.InstallWizard
{
  [Serializable]
  [XmlRoot("InstallerConfig")]
  public class InstallerConfiguration
  {
    /// <summary>
    /// Matched with Contains, so Load uses the first manifest resource whose name includes this
    /// text, whatever prefix it carries.
    /// </summary>
    const string installerConfigName = "InstallerConfiguration.Retail.xml";

    /// <summary>
    /// Required version of platform
    /// </summary>
    [XmlIgnore]
    public Version MinPlatformVersion { get; set; }


    /// <summary>
    /// Need only for serialization
    /// </summary>
    [XmlAttribute("minPlatformVersion")]
    public string MinPlatformVersionString
    {
      get
      {
        // Returns null while MinPlatformVersion is unset.
        return MinPlatformVersion?.ToString();
      }
      set
      {
        MinPlatformVersion = String.IsNullOrEmpty(value) ? 
          new Version(0, 0, 0, 0) : new Version(value);
      }
    }


    /// <summary>
    /// Load config from resource
    /// </summary>
    /// <returns></returns>
    public static InstallerConfiguration Load()
    {
      try
      {
        Assembly assembly = typeof(InstallerConfiguration).Assembly;
        // When no name matches, resourceName is null and GetManifestResourceStream throws, which
        // lands in the catch below.
        var resourceName = assembly.GetManifestResourceNames().FirstOrDefault(x => x.Contains(installerConfigName));
        using (var stream = assembly.GetManifestResourceStream(resourceName))
        {
          XmlSerializer xml = new XmlSerializer(typeof(InstallerConfiguration));
          InstallerConfiguration config = (InstallerConfiguration)xml.Deserialize(stream);

          // A document that deserializes without a minPlatformVersion attribute is rejected here
          // and falls back like a read error.
          if (config != null && config.MinPlatformVersion != null)
            return config;
          else
            throw new FileLoadException("Config file load error.", installerConfigName);
        }
      }
      catch (Exception ex)
      {
        Alnotor.Log.Write(ex, Alnotor.Log.LogType.Error);
          return new InstallerConfiguration()
          {
              MinPlatformVersion = new Version(0, 0, 0, 0),
          };
          
      }
    }
  }
}
