/*
 * Defines the tag value source contract the server reads and writes through, with two
 * implementations. HostStateTagValueSource forwards every call to Program's local simulator and
 * its flush timer. ZalviLorTagValueSource serves the simulator tags locally and fetches every
 * other tag by GET from the endpoint's /tags path. It parses the JSON into value, quality and
 * timestamp and caches the last successful reading per tag. Read failures become degraded readings
 * from that cache or the simulator, while write failures throw. A write to a tag the server
 * reports as unknown creates the point through /v1/write, and every successful write drops that
 * tag's cached reading.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Web.Script.Serialization;
using ZalviLor.OPC.DA.Core;

namespace ZalviLor.OPC.DAServer
{
    /// <summary>
    /// 位号值来源：本地模拟数据源或 ZALVILOR。
    /// </summary>
    internal interface ITagValueSource
    {
        string DisplayName { get; }
        /// <summary>
        /// Read returns a reading even when the backend fails, whereas Write may throw, as the
        /// ZalviLor implementation does on HTTP errors.
        /// </summary>
        TagReading Read(string itemId, VarEnum varType);
        void Write(string itemId, VarEnum varType, object value);
        void Start();
        void Stop();
    }

    /// <summary>
    /// 现有模拟数据源。
    /// </summary>
    internal sealed class HostStateTagValueSource : ITagValueSource
    {
        public string DisplayName
        {
            get { return "HostState"; }
        }

        public TagReading Read(string itemId, VarEnum varType)
        {
            return Program.ReadTagReading(itemId, varType);
        }

        public void Write(string itemId, VarEnum varType, object value)
        {
            Program.WriteTagValue(itemId, varType, value);
        }

        public void Start()
        {
            // Start and Stop only control the simulator's flush timer; reads and writes go
            // straight to Program.
            Program.StartHostStateFlushTimer();
        }

        public void Stop()
        {
            Program.StopHostStateFlushTimer();
        }
    }

    /// <summary>
    /// ZALVILOR HTTP 数据源。
    /// 远端读取失败不会抛入 OPC 读线程，而是降级为 BAD/UNCERTAIN 质量。
    /// </summary>
    internal sealed class ZalviLorTagValueSource : ITagValueSource
    {
        private const short QualityBad = 0;
        private const short QualityGood = 192;
        private const short QualityUncertain = 64;
        private const int WarningIntervalMs = 10000;
        private static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>仍走本地模拟数据源的位号。</summary>
        internal static readonly HashSet<string> LocalSimulationItemIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Simulation.Random.Int32",
            "Simulation.Random.Double",
            "Simulation.Clock.UtcNow",
            "Simulation.Random.Int16",
            "Simulation.Random.Single",
            "Simulation.Text.Status"
        };

        private readonly string _endpoint;
        private readonly HttpClient _client;
        private readonly bool _hasKey;
        /// <summary>
        /// Last successful remote reading per tag, matched case-insensitively with a null id stored
        /// as empty. Every access takes _cacheSyncRoot.
        /// </summary>
        private readonly Dictionary<string, TagReading> _lastGoodByItem = new Dictionary<string, TagReading>(StringComparer.OrdinalIgnoreCase);
        private readonly object _cacheSyncRoot = new object();
        private readonly JavaScriptSerializer _serializer = new JavaScriptSerializer();
        /// <summary>
        /// UTC ticks of the last warning written; zero means none yet, so the first failure is
        /// always logged.
        /// </summary>
        private long _lastWarningTicks;

        internal ZalviLorTagValueSource(string endpoint, int timeoutMs, string apiKey)
        {
            // Trailing slashes are trimmed so appending "/tags/" never produces a double slash; a
            // null endpoint becomes empty.
            _endpoint = (endpoint ?? string.Empty).TrimEnd('/');
            _client = new HttpClient();
            // Zero or negative timeouts fall back to 500 ms, which bounds how long a blocked read
            // or write can wait.
            _client.Timeout = TimeSpan.FromMilliseconds(timeoutMs > 0 ? timeoutMs : 500);
            _hasKey = !string.IsNullOrWhiteSpace(apiKey);
            if (_hasKey)
            {
                // The key header is added only when a key was given; otherwise requests go out
                // anonymously, as DisplayName reports.
                _client.DefaultRequestHeaders.TryAddWithoutValidation("X-Selvirio-Key", apiKey.Trim());
            }
        }

        public string DisplayName
        {
            get { return "ZalviLor(" + _endpoint + (_hasKey ? ", key" : ", 匿名") + ")"; }
        }

        public TagReading Read(string itemId, VarEnum varType)
        {
            // 模拟数据源的内建位号走本地模拟
            if (itemId != null && LocalSimulationItemIds.Contains(itemId))
            {
                return Program.ReadTagReading(itemId, varType);
            }

            try
            {
                // The tag id is escaped as a single path segment, so a "/" inside it becomes %2F
                // instead of splitting the path.
                var url = _endpoint + "/tags/" + Uri.EscapeDataString(itemId ?? string.Empty);
                // 同步以阻塞调用方 OPC 读线程，由 HttpClient.Timeout 限制最坏等待时间
                var body = _client.GetStringAsync(url).GetAwaiter().GetResult();
                var payload = ParsePayload(body);
                var value = GetPayloadValue(payload, "value");
                // Missing fields fall back: no quality means QualityGood and no timestamp means
                // now. Program then converts the value to the requested variant type.
                var quality = NormalizeQuality(GetPayloadValue(payload, "quality"));
                var timestamp = NormalizeTimestamp(GetPayloadValue(payload, "timestamp"));
                var converted = Program.ConvertValueToCanonicalType(value, varType);
                var reading = new TagReading(converted, quality, timestamp);
                // Only fully parsed and converted readings are cached, so a parse or conversion
                // error keeps the previous cache entry for the fallback below.
                Remember(itemId, reading);
                return reading;
            }
            catch (Exception ex)
            {
                WarnRateLimited("读取 ZALVILOR 失败（ItemId=" + itemId + "），已降级为 BAD 质量。", ex);
                TagReading cached;
                lock (_cacheSyncRoot)
                {
                    // A previously good value is returned with QualityBad and the current time, so
                    // clients keep the last value but see it flagged.
                    if (_lastGoodByItem.TryGetValue(itemId ?? string.Empty, out cached))
                    {
                        return new TagReading(cached.Value, QualityBad, DateTime.UtcNow);
                    }
                }

                // With no cached value, the simulator's reading stands in, marked
                // QualityUncertain.
                var fallback = Program.ReadTagReading(itemId, varType);
                fallback.Quality = QualityUncertain;
                return fallback;
            }
        }

        public void Write(string itemId, VarEnum varType, object value)
        {
            var url = _endpoint + "/tags/" + Uri.EscapeDataString(itemId ?? string.Empty);
            // The value is sent as text from Program's canonical conversion, with the write time
            // as an ISO 8601 round-trip string.
            var payload = new Dictionary<string, object>
            {
                { "value", Program.ConvertCanonicalValueToString(value, varType) },
                { "timestamp", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) }
            };
            var body = _serializer.Serialize(payload);
            using (var content = new StringContent(body, System.Text.Encoding.UTF8, "application/json"))
            using (var response = _client.PostAsync(url, content).GetAwaiter().GetResult())
            {
                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    var text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    // Only a 404 whose body contains unknown_series means the tag does not exist
                    // yet. Any other 404 is thrown with the body or the reason phrase.
                    if (text != null && text.IndexOf("unknown_series", StringComparison.Ordinal) >= 0)
                    {
                        // RTDB 没有该位号时通过批量写入建点
                        WriteNewPoint(itemId, varType, value);
                        // The cache entry is dropped after a write so a later failed read cannot
                        // serve the value from before the write.
                        Invalidate(itemId);
                        return;
                    }

                    throw new InvalidOperationException("ZALVILOR 写入失败：404 " + (string.IsNullOrWhiteSpace(text) ? response.ReasonPhrase : text));
                }

                // Write failures are thrown to the caller, unlike read failures, which degrade
                // quietly.
                if (!response.IsSuccessStatusCode)
                {
                    var text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    throw new InvalidOperationException("ZALVILOR 写入失败：" + (int)response.StatusCode + " " + response.ReasonPhrase + (string.IsNullOrWhiteSpace(text) ? string.Empty : " | " + text));
                }
            }

            Invalidate(itemId);
        }

        private void WriteNewPoint(string itemId, VarEnum varType, object value)
        {
            var key = itemId ?? string.Empty;
            // The first dot splits the id, so "Boiler.Temp.PV" becomes device "Boiler" and
            // measurement "Temp.PV". Ids with no dot, a leading dot or a trailing dot are
            // rejected.
            var dot = key.IndexOf('.');
            if (dot <= 0 || dot == key.Length - 1)
            {
                throw new InvalidOperationException("位号必须形如 device.measurement，无法在 ZALVILOR 建点：" + key);
            }

            var point = new Dictionary<string, object>
            {
                { "device", key.Substring(0, dot) },
                { "measurement", key.Substring(dot + 1) },
                { "timeUs", (DateTime.UtcNow - UnixEpoch).Ticks / 10L },
                { "status", QualityGood },
                { "value", ToNativeJsonValue(value) }
            };
            var payload = new Dictionary<string, object>
            {
                { "sync", true },
                { "points", new[] { point } }
            };
            var body = _serializer.Serialize(payload);
            using (var content = new StringContent(body, System.Text.Encoding.UTF8, "application/json"))
            using (var response = _client.PostAsync(_endpoint + "/v1/write", content).GetAwaiter().GetResult())
            {
                if (!response.IsSuccessStatusCode)
                {
                    throw new InvalidOperationException("ZALVILOR 建点写入失败：" + (int)response.StatusCode + " " + response.ReasonPhrase);
                }
            }
        }

        /// <summary>
        /// 将 OPC 标准化值保留为 JSON 原生类型，其他类型转为字符串。
        /// </summary>
        private static object ToNativeJsonValue(object value)
        {
            if (value == null || value is string || value is bool || value is byte || value is sbyte ||
                value is short || value is ushort || value is int || value is uint || value is long || value is ulong ||
                value is float || value is double || value is decimal)
            {
                return value;
            }

            // Anything else, such as a DateTime, is sent as its invariant-culture string.
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public void Start()
        {
            // HTTP 客户端无需后台线程。
        }

        public void Stop()
        {
            // Dispose errors are ignored. After Stop, HttpClient calls throw, so remote reads take
            // the degraded path in Read.
            try { _client.Dispose(); }
            catch { }
        }

        private System.Collections.Generic.Dictionary<string, object> ParsePayload(string body)
        {
            if (string.IsNullOrWhiteSpace(body))
            {
                throw new InvalidOperationException("ZALVILOR 返回空响应。");
            }
            var payload = _serializer.Deserialize<System.Collections.Generic.Dictionary<string, object>>(body);
            // A null result is rejected here too, so Read's fallback handles it the same way as
            // malformed JSON.
            if (payload == null)
            {
                throw new InvalidOperationException("ZALVILOR 返回的 JSON 无法解析。");
            }
            return payload;
        }

        private static object GetPayloadValue(System.Collections.Generic.Dictionary<string, object> payload, string key)
        {
            object value;
            return payload != null && payload.TryGetValue(key, out value) ? value : null;
        }

        private static short NormalizeQuality(object quality)
        {
            if (quality == null)
            {
                return QualityGood;
            }

            try
            {
                // 质量按 int16 传给客户端，但不超过 192。
                return (short)Math.Min(Convert.ToInt16(quality, CultureInfo.InvariantCulture), QualityGood);
            }
            catch
            {
                return QualityGood;
            }
        }

        private static DateTime NormalizeTimestamp(object timestamp)
        {
            if (timestamp == null)
            {
                return DateTime.UtcNow;
            }

            // A DateTime produced by the serializer is converted to UTC.
            if (timestamp is DateTime)
            {
                return ((DateTime)timestamp).ToUniversalTime();
            }

            DateTime parsed;
            // Strings without an offset are taken as UTC and strings with one are shifted to UTC;
            // anything unparseable gets the current time.
            if (DateTime.TryParse(Convert.ToString(timestamp, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out parsed))
            {
                return parsed;
            }
            return DateTime.UtcNow;
        }

        private void Remember(string itemId, TagReading reading)
        {
            lock (_cacheSyncRoot)
            {
                _lastGoodByItem[itemId ?? string.Empty] = reading;
            }
        }

        private void Invalidate(string itemId)
        {
            lock (_cacheSyncRoot)
            {
                _lastGoodByItem.Remove(itemId ?? string.Empty);
            }
        }

        private void WarnRateLimited(string message, Exception exception)
        {
            var now = DateTime.UtcNow.Ticks;
            var previous = Interlocked.Read(ref _lastWarningTicks);
            // Warnings arriving within WarningIntervalMs (10 s) of the previous one are dropped.
            if (previous != 0 && (now - previous) / TimeSpan.TicksPerMillisecond < WarningIntervalMs)
            {
                return;
            }
            Interlocked.Exchange(ref _lastWarningTicks, now);
            Logger.Warning(message);
        }
    }
}
