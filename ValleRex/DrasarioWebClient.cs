/*
 * WebClient whose HTTP requests accept gzip or deflate responses and time out after 10 seconds,
 * both waiting for a response and reading the stream.
 */
using System.Net;

namespace ValleRex
{
    class DrasarioWebClient : WebClient
    {
        protected override WebRequest GetWebRequest(System.Uri address)
        {
            var w = base.GetWebRequest(address) as HttpWebRequest;
            w.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            w.Timeout = 10 * 1000;
            w.ReadWriteTimeout = 10 * 1000;
            return w;
        }
    }
}
