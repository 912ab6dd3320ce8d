/*
 * Fetches business settings and intro slides over HTTP and turns their JSON bodies into DTOs. Each
 * public method sends a GET to an endpoint fixed at construction. On a non-success status or any
 * exception it returns null for settings or an empty list for slides, and it tries several JSON
 * shapes in turn. A key path is walked with JavaScriptSerializer through nested dictionaries. The
 * node it reaches is written back to JSON and read by DataContractJsonSerializer, so the DTOs'
 * data-contract mapping decides which fields are filled.
 */
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Web.Script.Serialization;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;
using QuameTec.Application.DTOs;
using QuameTec.Application.Interfaces;

namespace QuameTec.Infrastructure.Api
{
    public sealed class GeneralApiClient : IGeneralApiClient
    {
        private readonly HttpClient _httpClient;
        private readonly string _businessSettingsEndpoint;
        private readonly string _introSliderEndpoint;

        /// <summary>
        /// The endpoint strings go to GetAsync unchanged, so relative ones resolve against the
        /// HttpClient's BaseAddress.
        /// </summary>
        public GeneralApiClient(HttpClient httpClient, string businessSettingsEndpoint, string introSliderEndpoint)
        {
            _httpClient = httpClient;
            _businessSettingsEndpoint = businessSettingsEndpoint;
            _introSliderEndpoint = introSliderEndpoint;
        }

        public async Task<BusinessSettingsDto> GetBusinessSettingsAsync()
        {
            try
            {
                using (HttpResponseMessage response = await _httpClient.GetAsync(_businessSettingsEndpoint).ConfigureAwait(false))
                {
                    // The body is not read on an error status, and callers get null rather than an
                    // exception.
                    if (!response.IsSuccessStatusCode)
                        return null;

                    string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // Shapes are tried in order and the first non-null wins: "data.settings", then
                    // "data", then the whole body. For {"data":{"name":"x"}} the first lookup
                    // finds no "settings" and returns null, so the second one reads the "data"
                    // object.
                    return ExtractObject<BusinessSettingsDto>(json, "data", "settings") ??
                           ExtractObject<BusinessSettingsDto>(json, "data") ??
                           Deserialize<BusinessSettingsDto>(json);
                }
            }
            catch
            {
                return null;
            }
        }

        public async Task<IList<IntroSlideDto>> GetIntroSlidesAsync()
        {
            try
            {
                using (HttpResponseMessage response = await _httpClient.GetAsync(_introSliderEndpoint).ConfigureAwait(false))
                {
                    if (!response.IsSuccessStatusCode)
                        return new List<IntroSlideDto>();

                    string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // Falls back to an empty list, so callers never receive null for slides.
                    return ExtractList<IntroSlideDto>(json, "data", "slides") ??
                           ExtractList<IntroSlideDto>(json, "data") ??
                           new List<IntroSlideDto>();
                }
            }
            catch
            {
                return new List<IntroSlideDto>();
            }
        }

        /// <summary>
        /// Walks the keys through nested JSON objects and converts the node it reaches. A missing
        /// key, a step onto a non-object or a parse error all give null. With no keys the whole
        /// root is converted.
        /// </summary>
        private static T ExtractObject<T>(string json, params string[] keys) where T : class
        {
            try
            {
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                // DeserializeObject returns a Dictionary for a JSON object and an object[] for an
                // array, so a top-level array leaves root null and the first key step returns
                // null.
                Dictionary<string, object> root = serializer.DeserializeObject(json) as Dictionary<string, object>;
                object current = root;
                foreach (string key in keys)
                {
                    Dictionary<string, object> map = current as Dictionary<string, object>;
                    if (map == null)
                        return null;

                    object next;
                    if (!map.TryGetValue(key, out next))
                        return null;
                    current = next;
                }

                return DeserializeFromObject<T>(current);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the first array met along the key path, even before the last key. For keys
        /// "data","slides" and the body {"data":[a,b]}, the items come from "data".
        /// </summary>
        private static IList<T> ExtractList<T>(string json, params string[] keys) where T : class
        {
            try
            {
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                Dictionary<string, object> root = serializer.DeserializeObject(json) as Dictionary<string, object>;
                object current = root;
                foreach (string key in keys)
                {
                    Dictionary<string, object> map = current as Dictionary<string, object>;
                    if (map == null)
                        return null;

                    object next;
                    if (!map.TryGetValue(key, out next))
                        return null;

                    object[] arr = next as object[];
                    if (arr != null)
                    {
                        List<T> list = new List<T>();
                        foreach (object item in arr)
                        {
                            // Items that fail to convert are dropped instead of failing the whole
                            // list.
                            T model = DeserializeFromObject<T>(item);
                            if (model != null)
                                list.Add(model);
                        }
                        return list;
                    }

                    current = next;
                }

                // The path was fully walked without reaching an array, so null lets the caller try
                // its next fallback.
                return null;
            }
            catch
            {
                return null;
            }
        }

        private static T Deserialize<T>(string json) where T : class
        {
            try
            {
                using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(T));
                    // The "as" cast yields null if the result is not a T, in line with the
                    // null-on-failure rule used throughout.
                    return serializer.ReadObject(stream) as T;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Round-trips the dictionary or array graph back to JSON text, so the data-contract
        /// serializer's member mapping applies to a sub-node.
        /// </summary>
        private static T DeserializeFromObject<T>(object value) where T : class
        {
            try
            {
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                string json = serializer.Serialize(value);
                return Deserialize<T>(json);
            }
            catch
            {
                return null;
            }
        }
    }
}
