/*
 * Holds one error message that serializes under the name Message for both DataContract and
 * Json.NET serializers, and ToString renders it as compact JSON.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace PelleNex
{
    [DataContract(Namespace = "")]
    public class WebError
    {
        public WebError()
        {
        }
        public WebError(string msg)
        {
            mMessage = msg;
        }

        /// <summary>
        /// Starts as an empty string, so an instance from the parameterless constructor prints as
        /// {"Message":""}.
        /// </summary>
        string mMessage = "";
        [DataMember]
        [JsonProperty("Message")]
        public string Message
        {
            get { return mMessage; }
            set { mMessage = value; }
        }

        public override string ToString()
        {
            // Including default values keeps Message in the output even when it is null, giving
            // {"Message":null} rather than {}.
            string json = JsonConvert.SerializeObject(this,
                Newtonsoft.Json.Formatting.None,
                new JsonSerializerSettings { DefaultValueHandling = DefaultValueHandling.Include });
            return json;
        }
    }
}
