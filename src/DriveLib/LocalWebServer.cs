/*
 * Signature for callbacks that each handle one HttpListener request context.
 */
using System.Net;
using Newtonsoft.Json;

using user;
using PelleNex;


namespace PelleNex
{
    public delegate void HttpRequestHandler(HttpListenerContext context);

}
