/*
 * A WebClient whose HTTP requests accept and automatically decompress gzip or deflate responses,
 * while non-HTTP requests pass through unchanged.
 */
using System;
using System.Net;

namespace ValviNex.Controllers;

class MyWebClient : WebClient
{
    protected override System.Net.WebRequest GetWebRequest(Uri address)
    {
        HttpWebRequest request = base.GetWebRequest(address) as HttpWebRequest;
        if (request != null)
            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
        return request;
    }
}
