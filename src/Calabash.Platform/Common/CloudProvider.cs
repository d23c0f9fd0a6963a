/*
 * Fetches per-platform configuration descriptors from a cloud service and keeps a local JSON copy
 * beside the application, so the last answer received survives restarts and outages.
 * GetDescriptors reads that copy and posts each wanted platform id with its cached version to the
 * query endpoint. It then merges the returned descriptors over the cached ones and rewrites the
 * file when anything came back. Report sends notices for a platform to the same host. One shared
 * instance, with its HttpClient and serializer settings, serves every caller; the settings carry
 * the converter that lets ServerEndpoint subclasses round-trip through JSON.
 */
using Calabash.Platform.Common;
using Calabash.Platform.Model;
using Calabash.Platform.ServiceContract;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Timers;

namespace Calabash.Platform.Common
{
    internal class CloudProvider
    {
        /// <summary>
        /// Guards only the first creation of _instance in Instance.
        /// </summary>
        private static object lockThis = new object();
        private static CloudProvider _instance = null;

        private JsonSerializerSettings settings = new JsonSerializerSettings();
        

        /// <summary>
        /// Shared by every request this instance makes.
        /// </summary>
        private HttpClient client = new HttpClient();
        
        /// <summary>
        /// Base address for every endpoint below; the CALABASH_CLOUD_HOST environment variable,
        /// when set, overrides the built-in value.
        /// </summary>
        private string host = Environment.GetEnvironmentVariable("CALABASH_CLOUD_HOST") ?? "http://update.cloudconfig.example:19842";
        /// <summary>
        /// Cache file in the application's base directory, read and written as UTF-8 JSON.
        /// </summary>
        private readonly string cacheFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "descriptor.cache");
        
        private CloudProvider()
        {
            // EndpointList holds ServerEndpoint values whose concrete class must be written and
            // read back by a type tag, both in cloud replies and in the cache file.
            settings.Converters.Add(new AbstractObjectJsonConverter<ServerEndpoint>());
        }

        internal static CloudProvider Instance
        {
            get
            {
                // Checked twice: the outer test skips the lock once the instance exists, and the
                // inner one stops two threads that both saw null from each building an instance.
                if (_instance == null)
                {
                    lock (lockThis)
                    {
                        if (_instance == null)
                        {
                            _instance = new CloudProvider();
                        }
                    }
                }
                return _instance;
            }
        }

        private List<string> GetPlatforms()
        {
            var url = string.Format("{0}/api/query", host);
            // Blocks the calling thread until the whole response body is read.
            var jsonString = client.GetAsync(url).Result.Content.ReadAsStringAsync().Result;
            var result = JsonConvert.DeserializeObject<List<string>>(jsonString, settings);
            return result;
        }

        /// <summary>
        /// Shape of one platform's descriptor, as the cloud sends it under data and as the cache
        /// stores it; JsonProperty makes Json.NET read and write these internal fields, which it
        /// would otherwise skip.
        /// </summary>
        internal class CloudDescriptor
        {
            [JsonProperty("Name")]
            internal string Name;
            [JsonProperty("WebUrl")]
            internal string WebUrl;
            [JsonProperty("LogoImagUrl")]
            internal string LogoImagUrl;
            [JsonProperty("SendDanmumSupport")]
            internal bool SendDanmumSupport;
            [JsonProperty("DefaultCurrencyName")]
            internal string DefaultCurrencyName;
            [JsonProperty("CurrencyList")]
            internal List<PlatformCurrency> CurrencyList;
            [JsonProperty("FaceList")]
            internal List<Face> FaceList;
            [JsonProperty("FaceTagStartWith")]
            internal List<string> FaceTagStartWith;
            [JsonProperty("UserGradeList")]
            internal List<UserGrade> UserGradeList;
            [JsonProperty("Titles")]
            internal List<UserTitle> Titles;
            [JsonProperty("GiftList")]
            internal List<Gift> GiftList;
            [JsonProperty("RoomGiftList")]
            internal List<Gift> RoomGiftList;
            [JsonProperty("EndpointList")]
            internal List<ServerEndpoint> EndpointList;
            [JsonProperty("ActionMap")]
            internal ActionMap ActionMap;
            [JsonProperty("VipNames")]
            internal Dictionary<string, string> VipNames;
            [JsonProperty("DanmuTemplate")]
            internal DanmuDisplayTemplate DanmuTemplate;

            [JsonProperty("TitleTypeList")]
            internal List<string> TitleTypeList;

            [JsonProperty("OtherConfig")]
            internal Dictionary<string, string> OtherConfig;
        }

        /// <summary>
        /// Returns every cached entry, updated or added from the cloud, keyed by platform id and
        /// paired with the descriptor's version string; cached platforms not named in platformList
        /// are returned too. On a request or parse failure, the cache contents come back with
        /// whatever entries were merged before the failure.
        /// </summary>
        internal Dictionary<string, Tuple<string, CloudDescriptor>> GetDescriptors(IEnumerable<string> platformList)
        {


            // The query below left-joins platformList with the cache, pairing each requested id
            // with its cached version, or a blank version when the cache has none; with only a
            // cached, ids a and b give
            // [{platformId:a,version:cached},{platformId:b,version:blank}].
            var cacheData = ReadfromCache();


            //get all platformId ,versions
            var listData = from r1 in (from p in platformList select new { platformId = p, version = "" }).ToList()
                           join r2 in
                            (from p in cacheData
                             select new { platformId = p.Key, version = p.Value.Item1
                             }).ToList()
                           on r1.platformId equals r2.platformId into j
                           from jj in j.DefaultIfEmpty()
                           select
                            new
                            {
                                platformId = r1.platformId,
                                version = jj == null? r1.version : jj.version
                            };

            // Same dictionary object as cacheData, so cloud answers are merged into the cached
            // entries in place.
            var result = cacheData;

            var content = new StringContent(JsonConvert.SerializeObject(listData));
            content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            var url = string.Format("{0}/api/query", host);
            try
            {
                // Blocks until the reply body is read; a failed request or an unparsable reply
                // lands in the catch below.
                var jsonString = client.PostAsync(url, content).Result.Content.ReadAsStringAsync().Result;
                var resultList = JsonConvert.DeserializeObject<JArray>(jsonString);
                if(resultList.Any())
                {
                    foreach(var jToken in resultList)
                    {
                        // Each reply element carries version at its top level and the descriptor
                        // under data, whose platformId names the entry it adds or replaces.
                        var version = jToken["version"].Value<string>();
                        var platformId = jToken["data"]["platformId"].Value<string>();
                        // Passing settings makes EndpointList entries come back as their tagged
                        // ServerEndpoint subclasses.
                        var cloudDescriptor = JsonConvert.DeserializeObject<CloudDescriptor>((jToken["data"]).ToString(),settings);


                        if(!result.ContainsKey(platformId))
                             result.Add(platformId, new Tuple<string, CloudDescriptor>(version,cloudDescriptor));
                        else
                            result[platformId] = new Tuple<string,CloudDescriptor>(version,cloudDescriptor);
                    }
                    // The file is rewritten only when the reply holds at least one element, so an
                    // empty reply leaves it untouched.
                    WriteToCache(result);
                }

                
            }
            catch
            {
            }

            return result;
        }

        /// <summary>
        /// Returns an empty dictionary when the file is missing; read errors other than a
        /// JsonException propagate to the caller.
        /// </summary>
        private Dictionary<string, Tuple<string, CloudDescriptor>> ReadfromCache()
        {
            Dictionary<string, Tuple<string, CloudDescriptor>> result = new Dictionary<string, Tuple<string, CloudDescriptor>>();
            if (File.Exists(cacheFile))
            {
                using (var reader = new StreamReader(cacheFile, Encoding.UTF8))
                {
                    var resultString = reader.ReadToEnd();
                    try
                    {
                        // An empty or damaged cache counts as none, so the cloud's answer rewrites it.
                        result = JsonConvert.DeserializeObject<Dictionary<string, Tuple<string, CloudDescriptor>>>(resultString, settings) ?? result;
                    }
                    catch (JsonException)
                    {
                    }
                    reader.Close();
                }
            }
            return result;
        }

        /// <summary>
        /// Replaces the whole file with the merged dictionary; the shared settings write the
        /// ServerEndpoint type tags that ReadfromCache needs to rebuild those objects.
        /// </summary>
        private void WriteToCache(Dictionary<string, Tuple<string, CloudDescriptor>> data)
        {
            using (StreamWriter writer = new StreamWriter(cacheFile, false, Encoding.UTF8))
            {
                writer.WriteLine(JsonConvert.SerializeObject(data, settings));
                writer.Flush();
                writer.Close();
            }
        }
        

        /// <summary>
        /// Sends param as the JSON body, or an empty body when param is null, to a URL built from
        /// platformId and cmdType, such as {host}/api/report/p1/NewGift. The PUT is started but not
        /// awaited, so Report returns before the server answers.
        /// </summary>
        internal void Report(string platformId, string cmdType, object param)
        {
            var jsonString = param ==null ? string.Empty : JsonConvert.SerializeObject(param);
            var content = new StringContent(jsonString);
            var url = string.Format("{0}/api/report/{1}/{2}", host, platformId, cmdType);
            client.PutAsync(url, content);
        }
    }
}
