/*
 * Result envelope for web calls that both DataContract and Json.NET can serialize; Reason starts
 * empty and ResultCode starts at Fail, so success must be set explicitly.
 */
using Newtonsoft.Json;
using System.Runtime.Serialization;
namespace PelleNex
{
    [DataContract(Namespace = "")]
    public class WebResult
    {
        [DataMember, JsonProperty("Reason")]
        public string Reason { get { return mReason; } set { mReason = value; } }
        [DataMember, JsonProperty("ResultCode")]
        public WebResultCode ResultCode { get { return mResultCode; } set { mResultCode = value; } }

        private string mReason = "";
        private WebResultCode mResultCode = WebResultCode.Fail;
    }
}
