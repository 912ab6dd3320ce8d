/*
 * Loads the library books for one subject from a configured endpoint and sends the stored
 * session's access token as a bearer header when there is one. The caller never gets null or an
 * exception. A blank subject, a failed status, a thrown error and an unrecognised body all produce
 * an empty list. The JSON is searched for an array first under data.books, then under data. Each
 * element is mapped on its own, so elements that fail to map are dropped while the rest are kept.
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
    public sealed class LibraryApiClient : ILibraryApiClient
    {
        private readonly HttpClient _httpClient;
        private readonly IUserSessionStore _userSessionStore;
        private readonly string _libraryBooksEndpoint;

        public LibraryApiClient(HttpClient httpClient, IUserSessionStore userSessionStore, string libraryBooksEndpoint)
        {
            _httpClient = httpClient;
            _userSessionStore = userSessionStore;
            _libraryBooksEndpoint = libraryBooksEndpoint;
        }

        public async Task<IList<LibraryBookDto>> GetLibraryBooksAsync(string subjectId)
        {
            try
            {
                // No subject selected: return an empty list without calling the API.
                if (string.IsNullOrWhiteSpace(subjectId))
                    return new List<LibraryBookDto>();

                // The subject id is placed in the query string as given. For example, endpoint
                // "/books" and subject "7" give "/books?subject_id=7".
                string uri = string.Format("{0}?subject_id={1}",
                    _libraryBooksEndpoint, subjectId);

                using (var request = new HttpRequestMessage(HttpMethod.Get, uri))
                {
                    // The session is loaded on every call, so a token stored after construction is
                    // picked up. With no session or a blank token, the request goes out without an
                    // Authorization header.
                    var session = _userSessionStore.Load();
                    if (session != null && !string.IsNullOrWhiteSpace(session.AccessToken))
                        request.Headers.Authorization =
                            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", session.AccessToken);

                    using (var response = await _httpClient.SendAsync(request).ConfigureAwait(false))
                    {
                        if (!response.IsSuccessStatusCode) return new List<LibraryBookDto>();
                        string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        // A null from ExtractList means the path or the array was missing, and
                        // only null falls through to the next shape. A data.books array that is
                        // present but empty, or whose items all fail to map, returns an empty list
                        // without trying data.
                        return ExtractList(json, "data", "books") ??
                            ExtractList(json, "data") ??
                            new List<LibraryBookDto>();
                    }
                }
            }
            catch
            {
                return new List<LibraryBookDto>();
            }
        }

        // Extracts a nested list, e.g. ExtractList(json, "data", "books").
        private static IList<LibraryBookDto> ExtractList(string json, params string[] keys)
        {
            try
            {
                var jss = new JavaScriptSerializer();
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
                // JavaScriptSerializer gives JSON arrays as object[]. Any other node, such as an
                // object or a string, ends this attempt with null.
                var items = current as object[];
                if (items == null) return null;
                var list = new List<LibraryBookDto>();
                foreach (var item in items)
                {
                    var dto = DtoFromObject(item);
                    // Items that are null or fail to map are skipped rather than failing the whole
                    // list.
                    if (dto != null) list.Add(dto);
                }
                return list;
            }
            catch { return null; }
        }

        private static LibraryBookDto DtoFromObject(object obj)
        {
            try
            {
                if (obj == null) return null;
                var jss = new JavaScriptSerializer();
                // Each element's dictionary is written back to JSON text so
                // DataContractJsonSerializer can map it by the DTO's data contract.
                string raw = jss.Serialize(obj);
                using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(raw)))
                {
                    var serializer = new DataContractJsonSerializer(typeof(LibraryBookDto));
                    return serializer.ReadObject(stream) as LibraryBookDto;
                }
            }
            catch { return null; }
        }
    }
}
