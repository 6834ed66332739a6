/*
 * Holds fixed local endpoint addresses and API credentials, and builds an HTTP Basic-style
 * credential string from them.
 */
using System;
using System.Text;

namespace Meltalia.GalmeRia
{
    class MelretraIOSSConnectionData
    {
        public readonly string serverUrl = "https://localhost:43809/api/dsio/modality/v1/";
        public readonly string filterServerUrl = "https://localhost:43809/api/dsio/filters/v1";
        public readonly string apiUserName = "<API_USER_NAME>";
        public readonly string apiPassword = "<API_PASSWORD>";
        public string apiAuth
        {
            get
            {
                // Recomputed on every read by joining name and password with a colon, taking ASCII
                // bytes and Base64-encoding them. Non-ASCII characters become '?' before encoding.
                return Convert.ToBase64String(Encoding.ASCII.GetBytes(apiUserName + ":" + apiPassword));
              
            }
        }

    }
}
