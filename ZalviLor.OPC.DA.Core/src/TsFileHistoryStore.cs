/*
 * Stores and reads per-tag value history through a remote time-series service over HTTP with JSON
 * bodies, keeping every timestamp as microseconds since the Unix epoch. Writes go through
 * BuildWriteBody and PostWrite to /v1/write. Reads, deletes, counts and samples go through Send,
 * which turns a 404 whose body carries unknown_series into null; GetRoot maps that to an empty
 * object, so readers return empty results. Append checks and updates a lock-guarded per-tag map of
 * the last written microsecond to drop a second write for the same instant, and Upsert,
 * DeleteAtTime and DeleteRange keep that map in step. Every HTTP call blocks on its async result, and one
 * HttpClient serves all calls until Dispose.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace ZalviLor.OPC.DA.Core
{
    /// <summary>
    /// 历史存储的 SELVIRIO 引擎实现：写入、删除、范围读取、按时刻采样与计数
    /// 均通过 RTDB 的 REST 接口（/v1）完成。
    /// </summary>
    public sealed class TsFileHistoryStore : ITagHistoryStore
    {
        private static readonly DateTime UnixEpochUtc = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// The epoch is cached as ticks so conversions can subtract it directly; a tick is 100 ns,
        /// so microseconds are ticks divided by 10.
        /// </summary>
        private static readonly long UnixEpochTicks = UnixEpochUtc.Ticks;
        /// <summary>
        /// Serves as the open upper bound of every "whole range" request and as the "nothing found"
        /// sentinel in OldestUtc.
        /// </summary>
        private const long MaxTimeUs = long.MaxValue;
        /// <summary>
        /// Sent as the limit query parameter of the series listing used by QuerySeriesIds and
        /// OldestUtc.
        /// </summary>
        private const int SeriesBrowseLimit = 100000;

        /// <summary>
        /// Kept without a trailing slash, because every request path starts with "/" and is
        /// appended directly.
        /// </summary>
        private readonly string _endpoint;
        /// <summary>
        /// One client is shared by all requests; its timeout and optional key header are set once
        /// in the constructor.
        /// </summary>
        private readonly HttpClient _client;

        // JavaScriptSerializer 的 MaxJsonLength 默认约 2M 字符，大的响应 JSON 可能超限，这里放开。
        private static JavaScriptSerializer CreateSerializer()
        {
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        }

        private readonly JavaScriptSerializer _json = CreateSerializer();

        /// <summary>
        /// A timeoutMs of zero or less falls back to 5000 ms, and a null or blank apiKey sends no
        /// key header.
        /// </summary>
        public TsFileHistoryStore(string endpoint, int timeoutMs, string apiKey = null)
        {
            if (string.IsNullOrWhiteSpace(endpoint))
            {
                throw new ArgumentException("TsFileHistoryStore 需要非空 RTDB 基地址", "endpoint");
            }

            _endpoint = endpoint.TrimEnd('/');
            // Raises the process-wide per-host connection limit to at least 64 and never lowers
            // it. On .NET Framework, HttpClient runs over this limit, so concurrent blocking calls
            // are not queued behind a small default.
            if (System.Net.ServicePointManager.DefaultConnectionLimit < 64)
            {
                System.Net.ServicePointManager.DefaultConnectionLimit = 64;
            }

            _client = new HttpClient();
            _client.Timeout = TimeSpan.FromMilliseconds(timeoutMs > 0 ? timeoutMs : 5000);
            if (!string.IsNullOrWhiteSpace(apiKey))
            {
                _client.DefaultRequestHeaders.TryAddWithoutValidation("X-Selvirio-Key", apiKey.Trim());
            }
        }

        public string Kind { get { return "engine"; } }

        public int Capacity { get { return int.MaxValue; } }

        /// <summary>
        /// 追加一条历史记录：同一位号的时间戳（按微秒）与上一条已写入记录相同时丢弃本条；
        /// 写入失败按限频记录告警，本条丢弃。
        /// </summary>
        public void Append(string tag, TagValueHistoryEntry entry)
        {
            // The conversion truncates sub-microsecond ticks, so two entries less than 1 µs apart
            // within the same microsecond count as the same instant.
            long timeUs = ToTimeUs(entry.TimestampUtc);
            // Compares only against the last successfully written time for this tag, so a repeat
            // of any earlier instant is still written.
            if (IsSameAsLastRecorded(tag, timeUs))
            {
                OpcDaServerCom.Log(CoreLogLevel.Info, "历史存储(engine) 同刻去重: " + tag + " @" + timeUs.ToString(CultureInfo.InvariantCulture) +
                    "（该时刻已有记录，本条丢弃）", null);
                return;
            }

            try
            {
                PostWrite(BuildWriteBody(tag, entry, sync: false));
                // The time is remembered only after the POST returns success, so a failed write
                // does not block a later retry at the same instant.
                RememberRecordedTime(tag, timeUs);
            }
            catch (Exception ex)
            {
                // Every failure is swallowed here, and the caller never learns that the entry was
                // lost.
                WarnRateLimited("追加 ZALVILOR 历史失败（tag=" + tag + "），本条记账丢弃。", ex);
            }
        }

        public void Upsert(string tag, TagValueHistoryEntry entry, bool replace)
        {
            // Unlike Append, this path skips the duplicate check and lets HTTP failures propagate
            // to the caller.
            long timeUs = ToTimeUs(entry.TimestampUtc);
            // sync=true 为同步写入；replace=true 时先删除该时刻已有的点再写入。
            if (replace)
            {
                // The delete and the write are two separate requests. The delete removes every
                // point at exactly this microsecond.
                DeleteExactTime(tag, timeUs);
            }

            PostWrite(BuildWriteBody(tag, entry, sync: true));
            RememberRecordedTime(tag, timeUs);
        }

        /// <summary>
        /// Counts the points at [timeUs, timeUs] with a range read, sends the DELETE only when that
        /// count is positive, and returns the count taken before deletion. Like DeleteRange, a
        /// delete clears the remembered time, so a later Append at the same instant is written.
        /// </summary>
        public int DeleteAtTime(string tag, DateTime timestampUtc)
        {
            long timeUs = ToTimeUs(timestampUtc);
            int count = CountRange(tag, timeUs, timeUs);
            if (count > 0)
            {
                DeleteRangeRequest(tag, timeUs, timeUs);
                ForgetRecordedTime(tag);
            }

            return count;
        }

        public int DeleteRange(string tag, DateTime? startUtc, DateTime? endUtc)
        {
            // A missing bound means open: the start falls back to 0 (the epoch) and the end to
            // MaxTimeUs.
            long fromUs = startUtc.HasValue ? ToTimeUs(startUtc.Value) : 0L;
            long toUs = endUtc.HasValue ? ToTimeUs(endUtc.Value) : MaxTimeUs;
            // The result is the number of points the range read returns before deletion, which
            // means an open range fetches the whole series first.
            int count = CountRange(tag, fromUs, toUs);
            if (count > 0)
            {
                DeleteRangeRequest(tag, fromUs, toUs);
                // Clears the remembered time for the tag entirely, so the next Append at any
                // instant is accepted.
                ForgetRecordedTime(tag);
            }

            return count;
        }

        public IList<TagValueHistoryEntry> Latest(string tag, int count)
        {
            // A count below 1 is raised to 1.
            int n = Math.Max(1, count);
            // Asks for the newest n points over the full range in descending order, and the list
            // keeps the order of the response.
            string body = GetOrEmptyOnUnknown(SeriesPath(tag) + "/range?from=0&to="
                + MaxTimeUs.ToString(CultureInfo.InvariantCulture)
                + "&limit=" + n.ToString(CultureInfo.InvariantCulture) + "&desc=true");
            Dictionary<string, object> root = GetRoot(body);
            return ParsePoints(root);
        }

        public IList<TagValueHistoryEntry> QueryRange(string tag, DateTime? startUtc, DateTime? endUtc,
                                                      bool includeBounds, int maxCount)
        {
            long fromUs = startUtc.HasValue ? ToTimeUs(startUtc.Value) : 0L;
            long toUs = endUtc.HasValue ? ToTimeUs(endUtc.Value) : MaxTimeUs;
            // No limit goes on the request, so maxCount is applied only after all points in the
            // range have been parsed.
            string body = GetOrEmptyOnUnknown(SeriesPath(tag) + "/range?from=" + fromUs.ToString(CultureInfo.InvariantCulture)
                + "&to=" + toUs.ToString(CultureInfo.InvariantCulture)
                + (includeBounds ? "&bounds=true" : string.Empty));
            Dictionary<string, object> root = GetRoot(body);
            List<TagValueHistoryEntry> points = ParsePoints(root);
            OpcDaServerCom.Log(CoreLogLevel.Info, "历史存储(engine) QueryRange: " + SeriesPath(tag) + "/range?from=" + fromUs.ToString(CultureInfo.InvariantCulture)
                + "&to=" + toUs.ToString(CultureInfo.InvariantCulture)
                + " → body=" + (body == null ? "<null>" : body.Length.ToString(CultureInfo.InvariantCulture)) + "B, "
                + points.Count.ToString() + " 点", null);
            // Neighbour points are added only when the range itself returned points, which gives
            // [before, in-range…, after].
            if (includeBounds && points.Count > 0)
            {
                object before;
                if (root.TryGetValue("before", out before))
                {
                    TagValueHistoryEntry b = ParseSingle(before);
                    if (b != null) points.Insert(0, b);
                }
                object after;
                if (root.TryGetValue("after", out after))
                {
                    TagValueHistoryEntry a = ParseSingle(after);
                    if (a != null) points.Add(a);
                }
            }

            // 超过上限时只保留最后的部分。
            if (maxCount > 0 && points.Count > maxCount)
            {
                // Keeps the tail, including any "after" point. For example, 10 points with
                // maxCount 3 give GetRange(7, 3), the last three.
                points = points.GetRange(points.Count - maxCount, maxCount);
            }

            return points;
        }

        /// <summary>按若干查询时刻一次 POST 取样；没有可用点的时刻不出现在结果里。</summary>
        public List<TagValueHistoryEntry> SampleAt(string tag, IList<DateTime> timestampsUtc)
        {
            var result = new List<TagValueHistoryEntry>();
            if (timestampsUtc == null || timestampsUtc.Count == 0)
            {
                return result;
            }

            // Builds a comma-separated list of microsecond times, e.g. 1 s and 2 s after the epoch
            // give "1000000,2000000".
            StringBuilder times = new StringBuilder();
            for (int i = 0; i < timestampsUtc.Count; i++)
            {
                if (i > 0) times.Append(',');
                times.Append(ToTimeUs(timestampsUtc[i]).ToString(CultureInfo.InvariantCulture));
            }

            string body = PostOrEmptyOnUnknown(SeriesPath(tag) + "/sample",
                "{\"db\":null,\"timesUs\":[" + times + "]}");
            var root = GetRoot(body);
            object o;
            // A missing or null "samples" entry, including an unknown series, yields an empty
            // list.
            if (!root.TryGetValue("samples", out o) || o == null) return result;
            foreach (System.Collections.Generic.Dictionary<string, object> sample in (System.Collections.IList)o)
            {
                object pointValue;
                if (!sample.TryGetValue("point", out pointValue) || pointValue == null)
                {
                    // 该查询时刻没有可用的点，跳过。
                    continue;
                }
                var entry = ParseSingle((System.Collections.Generic.Dictionary<string, object>)pointValue);
                // 时间戳取回包里的查询时刻。
                long timeUs = Convert.ToInt64(sample["timeUs"], CultureInfo.InvariantCulture);
                entry.TimestampUtc = FromTimeUs(timeUs);
                result.Add(entry);
            }
            return result;
        }

        /// <summary>
        /// All exceptions are swallowed, so HTTP or parse failures return whatever IDs were
        /// collected so far, possibly none.
        /// </summary>
        public IList<string> QuerySeriesIds()
        {
            var ids = new List<string>();
            try
            {
                string body = GetOrEmptyOnUnknown("/v1/series?limit=" + SeriesBrowseLimit.ToString(CultureInfo.InvariantCulture));
                Dictionary<string, object> root = GetRoot(body);
                object value;
                if (root != null && root.TryGetValue("series", out value) && value != null)
                {
                    foreach (object item in (System.Collections.IList)value)
                    {
                        Dictionary<string, object> series = (Dictionary<string, object>)item;
                        object path;
                        if (series.TryGetValue("path", out path) && path != null)
                        {
                            ids.Add(path.ToString());
                        }
                    }
                }
            }
            catch { }

            return ids;
        }

        /// <summary>
        /// Sends one aggregate POST over the full range, with MaxTimeUs as the bucket interval and
        /// only the count function, then adds up "count" across every returned bucket. An unknown
        /// series yields 0.
        /// </summary>
        public int Count(string tag)
        {
            string path = SeriesPath(tag) + "/aggregate";
            var body = "{\"db\":null,\"from\":0,\"to\":" + MaxTimeUs.ToString(CultureInfo.InvariantCulture)
                     + ",\"intervalUs\":" + MaxTimeUs.ToString(CultureInfo.InvariantCulture) + ",\"funcs\":[\"count\"]}";
            string response = PostOrEmptyOnUnknown(path, body);
            Dictionary<string, object> root = GetRoot(response);
            int count = 0;
            object value;
            if (!root.TryGetValue("buckets", out value) || value == null)
            {
                return 0;
            }

            foreach (object item in (System.Collections.IList)value)
            {
                Dictionary<string, object> bucket = (Dictionary<string, object>)item;
                object c;
                if (bucket.TryGetValue("count", out c) && c != null)
                {
                    count += Convert.ToInt32(c, CultureInfo.InvariantCulture);
                }
            }

            return count;
        }

        /// <summary>
        /// Reads the series listing and returns the smallest firstTimeUs across all listed series.
        /// It returns null when the listing is empty or absent.
        /// </summary>
        public DateTime? OldestUtc
        {
            get
            {
                string body = GetOrEmptyOnUnknown("/v1/series?limit=" + SeriesBrowseLimit.ToString(CultureInfo.InvariantCulture));
                Dictionary<string, object> root = GetRoot(body);
                object value;
                if (!root.TryGetValue("series", out value) || value == null)
                {
                    return null;
                }

                long earliestUs = MaxTimeUs;
                foreach (object item in (System.Collections.IList)value)
                {
                    Dictionary<string, object> series = (Dictionary<string, object>)item;
                    object first = series["firstTimeUs"];
                    long firstUs = Convert.ToInt64(first, CultureInfo.InvariantCulture);
                    if (firstUs < earliestUs) earliestUs = firstUs;
                }

                // If no series reports an earlier time than the MaxTimeUs starting value, there is
                // no oldest time.
                return earliestUs == MaxTimeUs ? (DateTime?)null : FromTimeUs(earliestUs);
            }
        }

        /// <summary>
        /// Exceptions from disposing the client are swallowed.
        /// </summary>
        public void Dispose()
        {
            try { _client.Dispose(); }
            catch { }
        }

        /// <summary>
        /// A null tag becomes an empty segment. EscapeDataString keeps the tag a single path
        /// segment: "Dev1.Temp" is unchanged, while "a b" becomes "a%20b".
        /// </summary>
        private string SeriesPath(string tag)
        {
            return "/v1/series/" + Uri.EscapeDataString(tag ?? string.Empty);
        }

        /// <summary>
        /// Both wrappers only choose the HTTP method; the unknown-series handling lives in Send.
        /// </summary>
        private string GetOrEmptyOnUnknown(string pathAndQuery)
        {
            return Send(HttpMethod.Get, pathAndQuery, null);
        }

        private string PostOrEmptyOnUnknown(string pathAndQuery, string jsonBody)
        {
            return Send(HttpMethod.Post, pathAndQuery, jsonBody);
        }

        /// <summary>统一 HTTP 调用。404 且响应含 unknown_series 时视作序列尚无数据，返回 null（读侧按空集处理）；
        /// 其它非成功码一律抛异常。</summary>
        private string Send(HttpMethod method, string pathAndQuery, string jsonBody)
        {
            using (HttpRequestMessage request = new HttpRequestMessage(method, _endpoint + pathAndQuery))
            {
                if (jsonBody != null)
                {
                    request.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
                }

                // Blocks the calling thread until the async send completes.
                HttpResponseMessage response = _client.SendAsync(request).GetAwaiter().GetResult();
                try
                {
                    // The body is read for every response so the unknown_series check and the
                    // error message can both use it.
                    string body = response.Content != null ? response.Content.ReadAsStringAsync().GetAwaiter().GetResult() : string.Empty;
                    // Detection is a plain substring search for the quoted code anywhere in the
                    // body.
                    if (response.StatusCode == HttpStatusCode.NotFound && ContainsCode(body, "unknown_series"))
                    {
                        return null;
                    }

                    if (!response.IsSuccessStatusCode)
                    {
                        throw new InvalidOperationException("ZALVILOR 历史存储请求失败："
                            + (int)response.StatusCode + " " + response.ReasonPhrase + " " + Truncate(body, 200)
                            + " [" + method.Method + " " + pathAndQuery + "]");
                    }

                    // A successful empty body comes back as an empty string, which GetRoot treats
                    // as an empty object.
                    return body;
                }
                finally
                {
                    if (response != null)
                    {
                        response.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Posts to /v1/write and reads the body only on failure. Every non-success status throws
        /// here, 404 included, because there is no unknown_series exemption on this path.
        /// </summary>
        private void PostWrite(string jsonBody)
        {
            using (StringContent content = new StringContent(jsonBody, Encoding.UTF8, "application/json"))
            {
                HttpResponseMessage response = _client.PostAsync(_endpoint + "/v1/write", content).GetAwaiter().GetResult();
                try
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        string body = response.Content != null ? response.Content.ReadAsStringAsync().GetAwaiter().GetResult() : string.Empty;
                        throw new InvalidOperationException("ZALVILOR 历史写入失败："
                            + (int)response.StatusCode + " " + response.ReasonPhrase + " " + Truncate(body, 200));
                    }
                }
                finally
                {
                    if (response != null) response.Dispose();
                }
            }
        }

        /// <summary>
        /// An exact time is expressed as the single-point range [timeUs, timeUs].
        /// </summary>
        private void DeleteExactTime(string tag, long timeUs)
        {
            DeleteRangeRequest(tag, timeUs, timeUs);
        }

        /// <summary>
        /// Counts by fetching every point in the range and parsing it, so points without timeUs are
        /// not counted and the cost grows with the range.
        /// </summary>
        private int CountRange(string tag, long fromUs, long toUs)
        {
            string body = GetOrEmptyOnUnknown(SeriesPath(tag)
                + "/range?from=" + fromUs.ToString(CultureInfo.InvariantCulture)
                + "&to=" + toUs.ToString(CultureInfo.InvariantCulture));
            Dictionary<string, object> root = GetRoot(body);
            return ParsePoints(root).Count;
        }

        private bool IsSameAsLastRecorded(string tag, long timeUs)
        {
            lock (_lastRecordedSyncRoot)
            {
                long recorded;
                // A null tag maps to the empty-string key, and the dictionary comparer ignores
                // case, so "Dev.A" and "dev.a" share one entry.
                return _lastRecordedUs.TryGetValue(tag ?? string.Empty, out recorded) && recorded == timeUs;
            }
        }

        private void RememberRecordedTime(string tag, long timeUs)
        {
            lock (_lastRecordedSyncRoot)
            {
                _lastRecordedUs[tag ?? string.Empty] = timeUs;
            }
        }

        private void ForgetRecordedTime(string tag)
        {
            lock (_lastRecordedSyncRoot)
            {
                _lastRecordedUs.Remove(tag ?? string.Empty);
            }
        }

        private void DeleteRangeRequest(string tag, long fromUs, long toUs)
        {
            // Goes through Send, so a DELETE on an unknown series returns quietly instead of
            // throwing.
            Send(HttpMethod.Delete, SeriesPath(tag)
                + "/range?from=" + fromUs.ToString(CultureInfo.InvariantCulture)
                + "&to=" + toUs.ToString(CultureInfo.InvariantCulture), null);
        }

        /// <summary>
        /// Builds a one-point write body whose device and measurement come from SplitTag; "sync" is
        /// true for Upsert and false for Append.
        /// </summary>
        private string BuildWriteBody(string tag, TagValueHistoryEntry entry, bool sync)
        {
            string device, measurement;
            SplitTag(tag, out device, out measurement);
            var sb = new StringBuilder();
            sb.Append("{\"db\":null,\"points\":[{\"device\":");
            sb.Append(JsonString(device));
            sb.Append(",\"measurement\":");
            sb.Append(JsonString(measurement));
            sb.Append(",\"timeUs\":");
            sb.Append(ToTimeUs(entry.TimestampUtc).ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"status\":");
            // Negative quality values are clamped to 0, e.g. -1 is written as status 0.
            sb.Append(Math.Max((short)0, entry.Quality).ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"value\":");
            sb.Append(JsonValue(entry));
            sb.Append("}],\"sync\":");
            sb.Append(sync ? "true" : "false");
            sb.Append('}');
            return sb.ToString();
        }

        /// <summary>写入值：保持位号自然类型；整数原样写出，浮点数必要时补 ".0"，
        /// NaN/Infinity、时间和其它类型按字符串写出。</summary>
        private static string JsonValue(TagValueHistoryEntry entry)
        {
            object raw = entry.RawValue;
            // With no raw value the string form is written, and JsonString turns a null string
            // into JSON null.
            if (raw == null) return JsonString(entry.Value);
            if (raw is bool) return (bool)raw ? "true" : "false";
            if (raw is string) return JsonString((string)raw);
            // All signed and small unsigned integers are widened to long. ulong is handled
            // separately because values above long.MaxValue would overflow Convert.ToInt64.
            if (raw is sbyte || raw is byte || raw is short || raw is ushort
                || raw is int || raw is uint || raw is long) return Convert.ToInt64(raw, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
            if (raw is ulong) return Convert.ToUInt64(raw, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
            if (raw is double || raw is float || raw is decimal)
            {
                // A decimal goes through double here, so its extra digits are rounded away.
                double d = Convert.ToDouble(raw, CultureInfo.InvariantCulture);
                // NaN and Infinity have no JSON number form, so they are written as strings such
                // as "NaN".
                if (double.IsNaN(d) || double.IsInfinity(d)) return JsonString(Convert.ToString(raw, CultureInfo.InvariantCulture));
                string s = d.ToString("R", CultureInfo.InvariantCulture);
                // "R" formatting of 3.0 gives "3", which becomes "3.0" so the value stays a
                // floating-point literal; "1E+20" already has an exponent and is left unchanged.
                if (s.IndexOf('.') < 0 && s.IndexOf('e') < 0 && s.IndexOf('E') < 0) s += ".0";
                return s;
            }
            if (raw is DateTime)
            {
                var dt = (DateTime)raw;
                // An Unspecified-kind value is treated as local time by ToUniversalTime; the
                // output keeps millisecond precision.
                dt = dt.ToUniversalTime();
                return JsonString(dt.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture));
            }
            return JsonString(Convert.ToString(raw, CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Splits at the first dot, so "Plant.Line1.Temp" gives device "Plant" and measurement
        /// "Line1.Temp". A missing, leading or trailing dot throws. Only the write path calls this.
        /// </summary>
        private static void SplitTag(string tag, out string device, out string measurement)
        {
            if (string.IsNullOrWhiteSpace(tag))
            {
                throw new ArgumentException("历史位号不能为空", "tag");
            }

            int idx = tag.IndexOf('.');
            if (idx <= 0 || idx == tag.Length - 1)
            {
                throw new ArgumentException("历史位号必须形如 device.measurement：" + tag, "tag");
            }

            device = tag.Substring(0, idx);
            measurement = tag.Substring(idx + 1);
        }

        /// <summary>
        /// A missing or null "points" entry gives an empty list, and points that ParseSingle
        /// rejects are left out.
        /// </summary>
        private static List<TagValueHistoryEntry> ParsePoints(Dictionary<string, object> root)
        {
            var list = new List<TagValueHistoryEntry>();
            object pointsObj;
            if (!root.TryGetValue("points", out pointsObj) || pointsObj == null)
            {
                return list;
            }

            foreach (object item in (System.Collections.IList)pointsObj)
            {
                TagValueHistoryEntry entry = ParseSingle((Dictionary<string, object>)item);
                if (entry != null)
                {
                    list.Add(entry);
                }
            }

            return list;
        }

        /// <summary>
        /// Returns null for anything that is not a JSON object or that lacks timeUs. RawValue keeps
        /// whatever type the serializer produced, and Value is its invariant-culture string.
        /// </summary>
        private static TagValueHistoryEntry ParseSingle(object pointValue)
        {
            var obj = pointValue as Dictionary<string, object>;
            if (obj == null)
            {
                return null;
            }

            object timeObj;
            if (!obj.TryGetValue("timeUs", out timeObj) || timeObj == null)
            {
                return null;
            }

            object status;
            short quality = (obj.TryGetValue("status", out status) && status != null)
                ? Convert.ToInt16(status, CultureInfo.InvariantCulture)
                : (short)OpcDaConstants.OPC_QUALITY_GOOD;

            object value;
            obj.TryGetValue("value", out value);

            return new TagValueHistoryEntry
            {
                Value = value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture),
                RawValue = value,
                Quality = quality,
                TimestampUtc = FromTimeUs(Convert.ToInt64(timeObj, CultureInfo.InvariantCulture)),
            };
        }

        /// <summary>空响应视作空对象；响应无法解析为 JSON 对象时抛异常。</summary>
        private Dictionary<string, object> GetRoot(string body)
        {
            // Null or blank bodies, including the null that Send returns for an unknown series,
            // become an empty ordinal dictionary.
            if (string.IsNullOrWhiteSpace(body))
            {
                return new Dictionary<string, object>(StringComparer.Ordinal);
            }

            // A top-level JSON array or scalar fails this cast and is reported as unparsable.
            var root = _json.DeserializeObject(body) as Dictionary<string, object>;
            if (root == null)
            {
                throw new InvalidOperationException("ZALVILOR 历史响应 JSON 无法解析：" + Truncate(body, 200));
            }

            return root;
        }

        private static bool ContainsCode(string body, string code)
        {
            // The code is wrapped in quotes so it matches only as a whole JSON string, key or
            // value.
            return body != null && body.IndexOf("\"" + code + "\"", StringComparison.Ordinal) >= 0;
        }

        private static string JsonString(string value)
        {
            if (value == null) return "null";
            var sb = new StringBuilder(value.Length + 8);
            sb.Append('"');
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20)
                        {
                            sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            sb.Append(c);
                        }

                        break;
                }
            }

            sb.Append('"');
            return sb.ToString();
        }

        private static long ToTimeUs(DateTime timestampUtc)
        {
            // Integer division truncates toward zero, e.g. 25 ticks past the epoch give 2 µs.
            return (timestampUtc.ToUniversalTime().Ticks - UnixEpochTicks) / 10;
        }

        private static DateTime FromTimeUs(long timeUs)
        {
            // Inverse of ToTimeUs, and the result is always of Utc kind.
            return new DateTime(UnixEpochTicks + timeUs * 10, DateTimeKind.Utc);
        }

        private static string Truncate(string value, int max)
        {
            if (value == null) return string.Empty;
            // Cut strings end with an ellipsis to show that they were shortened.
            return value.Length <= max ? value : value.Substring(0, max) + "…";
        }

        // 历史写入失败按 10 秒限频记 warning，避免偶发失败刷屏。
        private void WarnRateLimited(string message, Exception exception)
        {
            long now = DateTime.UtcNow.Ticks;
            long previous = Interlocked.Read(ref _lastWarningTicks);
            // A stored value of 0 means no warning has been logged yet, so the first failure
            // always logs. Later ones log only when at least 10 000 ms have passed since the last
            // logged warning.
            if (previous != 0 && (now - previous) / TimeSpan.TicksPerMillisecond < 10000)
            {
                return;
            }

            // Interlocked access keeps the 64-bit tick value untorn on 32-bit processes.
            Interlocked.Exchange(ref _lastWarningTicks, now);
            OpcDaServerCom.Log(CoreLogLevel.Warning, "历史存储(engine)：" + message, exception);
        }

        /// <summary>每个位号最近一次已写入的时间戳（微秒），用于同刻去重；按范围删除后清除。</summary>
        private readonly Dictionary<string, long> _lastRecordedUs = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Guards every read and write of _lastRecordedUs.
        /// </summary>
        private readonly object _lastRecordedSyncRoot = new object();

        /// <summary>
        /// UTC ticks of the last logged warning, or 0 before the first one.
        /// </summary>
        private long _lastWarningTicks;
    }
}
