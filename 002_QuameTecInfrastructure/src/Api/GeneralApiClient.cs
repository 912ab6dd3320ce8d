/*
 * Fetches business settings from one configured endpoint and turns the JSON body into a
 * BusinessSettingsDto, returning null instead of throwing on any failure. GetBusinessSettingsAsync
 * tries three shapes in order: an object under data.settings, then an object under data, then the
 * whole body. The nested lookups parse the body into dictionaries with JavaScriptSerializer, write
 * the node they find back out as JSON, and map that text with DataContractJsonSerializer. As a
 * result, the DTO's data contract decides which field names match.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using QuameTec.Application.DTOs;
using QuameTec.Application.Interfaces;

namespace QuameTec.Infrastructure.Api
{
    public sealed class GeneralApiClient : IGeneralApiClient
    {
        private readonly HttpClient _httpClient;
        private readonly string _businessSettingsEndpoint;

        public GeneralApiClient(HttpClient httpClient, string businessSettingsEndpoint)
        {
            _httpClient = httpClient;
            _businessSettingsEndpoint = businessSettingsEndpoint;
        }

        /// <summary>
        /// Returns null for a non-success status, a thrown request error, or a body that none of
        /// the three shapes map to. The first shape whose node exists and deserializes wins. For
        /// example, {"data":{"settings":{...}}} is taken by the first attempt. {"data":{...}} has
        /// no settings key, so the first attempt returns null and the second one takes it.
        /// </summary>
        public async Task<BusinessSettingsDto> GetBusinessSettingsAsync()
        {
            try
            {
                using (var response = await _httpClient.GetAsync(_businessSettingsEndpoint).ConfigureAwait(false))
                {
                    if (!response.IsSuccessStatusCode) return null;
                    string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    return
                        ExtractObject<BusinessSettingsDto>(json, "data", "settings") ??
                        ExtractObject<BusinessSettingsDto>(json, "data") ??
                        Deserialize<BusinessSettingsDto>(json);
                }
            }
            catch { return null; }
        }

        // Extracts a nested object, e.g. ExtractObject<T>(json, "data", "settings").
        private static T ExtractObject<T>(string json, params string[] keys) where T : class
        {
            try
            {
                var jss = new JavaScriptSerializer();
                // A body whose top level is not a JSON object gives a null root, so the first key
                // lookup returns null. Every key but the last must lead into a nested object, and
                // the final value may be any JSON node.
                var root = jss.DeserializeObject(json) as Dictionary<string, object>;
                object current = root;
                foreach (string key in keys)
                {
                    var dict = current as Dictionary<string, object>;
                    if (dict == null) return null;
                    object next;
                    if (!dict.TryGetValue(key, out next)) return null;
                    current = next;
                }
                return DeserializeFromObject<T>(current);
            }
            catch { return null; }
        }

        private static T Deserialize<T>(string json) where T : class
        {
            try
            {
                // The serializer reads bytes, so the text is encoded as UTF-8 first. A parse error
                // or a result that is not a T yields null.
                using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    var serializer = new DataContractJsonSerializer(typeof(T));
                    return serializer.ReadObject(stream) as T;
                }
            }
            catch { return null; }
        }

        private static T DeserializeFromObject<T>(object value) where T : class
        {
            try
            {
                var jss = new JavaScriptSerializer();
                // The node is a dictionary tree from JavaScriptSerializer, and
                // DataContractJsonSerializer only reads streams. The node therefore goes through
                // JSON text first.
                return Deserialize<T>(jss.Serialize(value));
            }
            catch { return null; }
        }
    }
}
