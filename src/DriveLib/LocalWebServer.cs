using System.Net;
using Newtonsoft.Json;
using System.ServiceModel.Web;

using user;
using PelleNex;


namespace PelleNex
{
    public delegate void HttpRequestHandler(HttpListenerContext context);

}
