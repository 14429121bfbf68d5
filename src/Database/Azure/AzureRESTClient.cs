/*
 * Sends GET and PUT requests with a bearer token to Azure Resource Manager and parses each
 * response body as a JSON object. Each call creates its own HttpClient with the subscriptions base
 * address. A relative strUri is resolved under that address, while an absolute URL, as the
 * retention code passes, is used as given.
 */
using Newtonsoft.Json.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Text;
using System;
using System.Net;

namespace GalmeZo.Database.Azure
{
    public class AzureRESTClient
    {
        public static async Task<JObject> GetResults(string token, string strUri)
        {
            var client = new HttpClient 
            { 
                BaseAddress = new System.Uri("https://management.azure.com/subscriptions/")    
            };
            client.DefaultRequestHeaders.Remove("Authorization");
            // Removing before adding leaves exactly one Authorization value.
            client.DefaultRequestHeaders.Add("Authorization", "Bearer " + token);

            // The status is not checked here, so an error body is parsed and returned like a
            // result. An empty body deserializes to null.
            var objectResult = await client.GetAsync(strUri);
            var objectResultString = await objectResult.Content.ReadAsStringAsync();
            var objectResultJson = JsonConvert.DeserializeObject<JObject>(objectResultString);

            return objectResultJson;
        }

        public static async Task<JObject> PutResults(string token, string strUri, string strBody)
        {
            var client = new HttpClient
            {
                BaseAddress = new System.Uri("https://management.azure.com/subscriptions/")
            };
            client.DefaultRequestHeaders.Remove("Authorization");
            client.DefaultRequestHeaders.Add("Authorization", "Bearer " + token);

            // The body is sent as raw UTF-8 bytes, and ByteArrayContent sets no Content-Type
            // header.
            var response = await client.PutAsync(strUri, new ByteArrayContent(Encoding.UTF8.GetBytes(strBody)));
            var objectResultString = await response.Content.ReadAsStringAsync();
            var objectResultJson = JsonConvert.DeserializeObject<JObject>(objectResultString);

            // Only 200 and 202 count as success. Any other status throws with the JSON text, or
            // with the reason phrase when no JSON came back.
            if (response.StatusCode != HttpStatusCode.Accepted && response.StatusCode != HttpStatusCode.OK)
            {
                throw new Exception(objectResultJson == null ? response.ReasonPhrase : objectResultJson.ToString());
            }

            return objectResultJson;
        }
    }
}
