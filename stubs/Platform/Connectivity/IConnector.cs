// Stand-in for the warehouse platform's connector contract, which can't be had here: the members
// that both halves of a connector share.
namespace Alnotor.Connectivity
{
    public interface IConnector
    {
        string Id { get; set; }

        bool Initialized { get; }

        bool Enabled { get; set; }

        /// <summary>
        /// Milliseconds; 0 is no time-out.
        /// </summary>
        int Timeout { get; set; }
    }
}

namespace Alnotor.Licensing
{
    /// <summary>
    /// An outside system named by a licence.
    /// </summary>
    public class LicenseExternalSystem
    {
    }
}
