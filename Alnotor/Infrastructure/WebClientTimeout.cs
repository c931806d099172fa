/*
 * Web client whose requests use GET with 30 second connect and read/write timeouts; CheckUpdate
 * downloads all version and update files through it.
 */
using System.Net;
using System.Net.Security;

namespace Alnotor.Infrastructure
{
    public class WebClientTimeout:WebClient
    {
        private const int TIMEOUT = 30000;
        protected override WebRequest GetWebRequest(System.Uri address)
        {
            HttpWebRequest request = (HttpWebRequest)base.GetWebRequest(address);
            request.Method = "GET";
            request.ReadWriteTimeout = TIMEOUT;
            request.Timeout = TIMEOUT;
            return request;
        }
    }
}
