/*
 * Holds telemetry events in memory and posts them as JSON to a fixed events endpoint over
 * HttpClient. GetDto creates each event and queues it at once, and callers fill it in afterwards.
 * FlushCache sends the whole queue in one POST and empties it only if that POST succeeds. Send
 * posts a single event and logs a failure rather than throwing it. The internal helpers each build
 * a fresh client through GetHttpClient and run one request. They then either turn a non-success
 * status into an exception through EnsureSuccessStatusCode or deserialize the body with Json.NET.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using NLog;

namespace CharmInstallationManagerLib.Helpers
{


    public class CharmAnalyticsService
    {

        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Pending events, kept in the order GetDto created them.
        /// </summary>
        private List<CharmEventDto> Events { get; set; } = new List<CharmEventDto>();

        public CharmAnalyticsService()
        {
        }

        /// <summary>
        /// Posts one event straight to api/event without touching the pending list. Any failure is
        /// logged and not rethrown.
        /// </summary>
        public async Task Send(CharmEventDto dto)
        {
            try
            {
                await Post("api/event", dto);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error sending event");
            }
        }

        /// <summary>
        /// The DTO is queued before it is returned. Fields the caller sets later still reach the
        /// next flush, because the list holds the same object.
        /// </summary>
        public CharmEventDto GetDto()
        {
            var ret = new CharmEventDto();
            Events.Add(ret);
            return ret;
        }

        public async Task FlushCache()
        {
            // Sends the queue as a JSON array. If the post throws, Clear is skipped and the events
            // remain for a later flush.
            await Post("api/event/multi", Events.ToArray());
            Events.Clear();
        }

        

        /// <summary>
        /// Each call makes a new client with the events base address and a JSON Accept header.
        /// Callers dispose it through using.
        /// </summary>
        internal HttpClient GetHttpClient()
        {
            var ret = new HttpClient();
            ret.BaseAddress = new Uri("http://events.example");

            // Add an Accept header for JSON format.
            ret.DefaultRequestHeaders.Accept.Clear();
            ret.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            return ret;
        }

        /// <summary>
        /// Helper to assist with the JSON deserialization and simple exceptions.
        /// </summary>
        internal async Task<TDestType> DeserializeResponse<TDestType>(HttpResponseMessage response)
        {
            _logger.Trace($"Response statuscode = {response.StatusCode}");
            var responseString = await response.Content.ReadAsStringAsync();
            _logger.Trace($"Content received = {responseString}");
            // The warning only goes to the log. EnsureSuccessStatusCode below is what throws
            // HttpRequestException on a non-2xx status, so a failed call never reaches
            // deserialization.
            if (!response.IsSuccessStatusCode)
            {
                _logger.Warn($"Invalid response received from cloud {response.StatusCode}:{response.ReasonPhrase}");
            }
            response.EnsureSuccessStatusCode();
            return JsonConvert.DeserializeObject<TDestType>(responseString);
        }

        /// <summary>
        /// Helper to serialize the payload into JSON, and process the deserialization for the response.
        /// </summary>
        internal async Task<TDestType> PostAndReceive<TDestType>(string url, object data)
        {
            // The stopwatch only feeds the trace line written after the response arrives.
            var sw = Stopwatch.StartNew();
            _logger.Debug($"PostAndReceive({url}, ...)");
            using (var client = GetHttpClient())
            {
                var json = JsonConvert.SerializeObject(data);
                _logger.Trace($"Data = {json}");
                var stringContent = new StringContent(json, Encoding.UTF8, "application/json");

                HttpResponseMessage response = await client.PostAsync(url, stringContent);
                _logger.Trace($"Returned in {sw.ElapsedMilliseconds}ms");

                return await DeserializeResponse<TDestType>(response);
            }
        }

        /// <summary>
        /// Helper to send a DELETE request and process the deserialization for the response.
        /// </summary>
        internal async Task<TDestType> Delete<TDestType>(string url)
        {
            var sw = Stopwatch.StartNew();
            _logger.Debug($"Delete({url}, ...)");
            using (var client = GetHttpClient())
            {

                HttpResponseMessage response = await client.DeleteAsync(url);
                _logger.Trace($"Returned in {sw.ElapsedMilliseconds}ms");

                return await DeserializeResponse<TDestType>(response);
            }
        }

        /// <summary>
        /// Helper to send a GET request and process the deserialization for the response.
        /// </summary>
        internal async Task<TDestType> Get<TDestType>(string url)
        {
            var sw = Stopwatch.StartNew();
            _logger.Trace($"Get({url})");
            using (var client = GetHttpClient())
            {

                HttpResponseMessage response = await client.GetAsync(url);
                _logger.Trace($"Returned in {sw.ElapsedMilliseconds}ms");

                return await DeserializeResponse<TDestType>(response);
            }
        }

        /// <summary>
        /// Helper to send a GET request and ensure a success status code.
        /// </summary>
        internal async Task GetWithoutReceiving(string url)
        {
            var sw = Stopwatch.StartNew();
            _logger.Debug($"GetWithoutReceiving({url})");
            using (var client = GetHttpClient())
            {

                HttpResponseMessage response = await client.GetAsync(url);
                _logger.Trace($"Returned in {sw.ElapsedMilliseconds}ms");

                // Throws HttpRequestException on a non-2xx status; the body is never read.
                response.EnsureSuccessStatusCode();
            }
        }

        /// <summary>
        /// Helper to serialize the payload into JSON and ensure a success status code.
        /// </summary>
        internal async Task Post(string url, object data)
        {
            using (var client = GetHttpClient())
            {
                var json = JsonConvert.SerializeObject(data);
                var stringContent = new StringContent(json, Encoding.UTF8, "application/json");

                HttpResponseMessage response = await client.PostAsync(url, stringContent);

                // Throws on a non-2xx status. FlushCache lets that exception escape, while Send
                // catches and logs it.
                response.EnsureSuccessStatusCode();

                // The body is read and its content discarded.
                await response.Content.ReadAsStringAsync();
            }
        }
    }
}
