/*
 * STAND-IN, NOT PART OF THE PRODUCT: a small working replacement for the RTDB engine, for running
 * the server's ZalviLor tag source and its engine history store where the real engine can't be
 * had. It is a console program on HttpListener at the loopback port given on its command line
 * (RtdbEngine.exe PORT [API-KEY]; with a key, every request must carry it in X-Selvirio-Key). It
 * keeps every series ("device.measurement") in memory as points ordered by time (microseconds
 * since 1970 UTC), one point per instant, and computes each answer from them:
 *   GET  /tags/{id}                    latest point as {value, quality, timestamp}
 *   POST /tags/{id}                    {value, timestamp}: adds a point to an existing series (text
 *                                      becomes a number in a numeric series)
 *   POST /v1/write                     {points:[{device, measurement, timeUs, status, value}]}
 *   GET  /v1/series?limit=N            {series:[{path, device, measurement, firstTimeUs, lastTimeUs}]}
 *   GET  /v1/series/{id}/range?from&to[&limit&desc][&bounds=true]   {points, before, after}
 *   DELETE /v1/series/{id}/range?from&to
 *   POST /v1/series/{id}/sample        {timesUs:[…]} → {samples:[{timeUs, point}]}, the point at or before
 *   POST /v1/series/{id}/aggregate     {from, to, intervalUs, funcs:["count"]} → {buckets:[{count}]}
 * A series that does not exist answers 404 {"code":"unknown_series"}.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace RtdbEngine
{
    internal static class Program
    {
        private static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        private static readonly Dictionary<string, SortedDictionary<long, Dictionary<string, object>>> Series =
            new Dictionary<string, SortedDictionary<long, Dictionary<string, object>>>(StringComparer.Ordinal);
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        private static string _apiKey;

        private static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: RtdbEngine.exe PORT [API-KEY]");
                return 2;
            }
            _apiKey = args.Length > 1 ? args[1] : null;
            var listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:" + args[0] + "/");
            listener.Start();
            Console.WriteLine("RTDB engine stand-in listening on http://localhost:" + args[0] + "/");
            while (true)
            {
                var context = listener.GetContext();
                try
                {
                    lock (Series)
                    {
                        Handle(context);
                    }
                }
                catch (Exception exception)
                {
                    Reply(context, 400, new Dictionary<string, object> { { "code", "bad_request" }, { "message", exception.Message } });
                }
                context.Response.Close();
            }
        }

        private static void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            if (_apiKey != null && request.Headers["X-Selvirio-Key"] != _apiKey)
            {
                Reply(context, 401, new Dictionary<string, object> { { "code", "unauthorized" } });
                return;
            }
            var segments = request.Url.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
            var method = request.HttpMethod;
            var query = request.QueryString;
            string body;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                body = reader.ReadToEnd();
            }
            var input = string.IsNullOrWhiteSpace(body) ? new Dictionary<string, object>() : Json.Deserialize<Dictionary<string, object>>(body);

            if (segments.Length == 2 && segments[0] == "v1" && segments[1] == "write" && method == "POST")
            {
                var points = (System.Collections.ArrayList)input["points"];
                foreach (Dictionary<string, object> point in points)
                {
                    Put(point["device"] + "." + point["measurement"], Convert.ToInt64(point["timeUs"], CultureInfo.InvariantCulture),
                        point.ContainsKey("status") ? point["status"] : 192, point["value"], true);
                }
                Reply(context, 200, new Dictionary<string, object> { { "ok", true }, { "written", points.Count } });
                return;
            }
            if (segments.Length == 2 && segments[0] == "v1" && segments[1] == "series" && method == "GET")
            {
                int limit = int.TryParse(query["limit"], out limit) ? limit : int.MaxValue;
                Reply(context, 200, new Dictionary<string, object>
                {
                    { "series", Series.Where(pair => pair.Value.Count > 0).Take(limit).Select(pair => new Dictionary<string, object>
                        {
                            { "path", pair.Key },
                            { "device", pair.Key.Substring(0, pair.Key.IndexOf('.')) },
                            { "measurement", pair.Key.Substring(pair.Key.IndexOf('.') + 1) },
                            { "firstTimeUs", pair.Value.Keys.First() },
                            { "lastTimeUs", pair.Value.Keys.Last() },
                        }).ToList() },
                    { "truncated", Series.Count(pair => pair.Value.Count > 0) > limit },
                });
                return;
            }

            var tagRequest = segments.Length == 2 && segments[0] == "tags";
            var seriesRequest = segments.Length == 4 && segments[0] == "v1" && segments[1] == "series";
            SortedDictionary<long, Dictionary<string, object>> series;
            if (!(tagRequest || seriesRequest) || !Series.TryGetValue(segments[tagRequest ? 1 : 2], out series) || series.Count == 0)
            {
                Reply(context, 404, new Dictionary<string, object> { { "code", tagRequest || seriesRequest ? "unknown_series" : "not_found" }, { "message", request.Url.AbsolutePath } });
                return;
            }

            if (tagRequest && method == "GET")
            {
                var latest = series.Last();
                Reply(context, 200, new Dictionary<string, object>
                {
                    { "value", latest.Value["value"] },
                    { "quality", latest.Value["status"] },
                    { "timestamp", UnixEpoch.AddTicks(latest.Key * 10).ToString("o", CultureInfo.InvariantCulture) },
                });
                return;
            }
            if (tagRequest && method == "POST")
            {
                var time = input.ContainsKey("timestamp")
                    ? DateTime.Parse((string)input["timestamp"], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal)
                    : DateTime.UtcNow;
                // The value comes as text; a numeric series keeps it a number.
                var value = input["value"];
                double number;
                if (value is string && !(series.Last().Value["value"] is string) && double.TryParse((string)value, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                {
                    value = number;
                }
                Put(segments[1], (time - UnixEpoch).Ticks / 10, 192, value, false);
                Reply(context, 200, new Dictionary<string, object> { { "ok", true } });
                return;
            }

            long from = long.Parse(query["from"] ?? input.GetValueOrDefault("from", 0L).ToString(), CultureInfo.InvariantCulture);
            long to = long.Parse(query["to"] ?? input.GetValueOrDefault("to", long.MaxValue).ToString(), CultureInfo.InvariantCulture);
            var inRange = series.Where(pair => pair.Key >= from && pair.Key <= to);
            switch (segments[3] + " " + method)
            {
                case "range GET":
                {
                    var ordered = query["desc"] == "true" ? inRange.Reverse() : inRange;
                    int limit = int.TryParse(query["limit"], out limit) ? limit : int.MaxValue;
                    var result = new Dictionary<string, object> { { "points", ordered.Take(limit).Select(Point).ToList() } };
                    if (query["bounds"] == "true")
                    {
                        result["before"] = series.Where(pair => pair.Key < from).Select(Point).LastOrDefault();
                        result["after"] = series.Where(pair => pair.Key > to).Select(Point).FirstOrDefault();
                    }
                    Reply(context, 200, result);
                    return;
                }
                case "range DELETE":
                {
                    var doomed = inRange.Select(pair => pair.Key).ToList();
                    doomed.ForEach(time => series.Remove(time));
                    Reply(context, 200, new Dictionary<string, object> { { "deleted", doomed.Count } });
                    return;
                }
                case "sample POST":
                    Reply(context, 200, new Dictionary<string, object>
                    {
                        { "samples", ((System.Collections.ArrayList)input["timesUs"]).Cast<object>().Select(t => Convert.ToInt64(t, CultureInfo.InvariantCulture)).Select(t => new Dictionary<string, object>
                            {
                                { "timeUs", t },
                                { "point", series.Where(pair => pair.Key <= t).Select(Point).LastOrDefault() },
                            }).ToList() },
                    });
                    return;
                case "aggregate POST":
                {
                    long interval = Math.Max(1L, Convert.ToInt64(input["intervalUs"], CultureInfo.InvariantCulture));
                    var buckets = new List<Dictionary<string, object>>();
                    for (long start = from, end; start <= to; start = end + 1)
                    {
                        end = to - start >= interval ? start + interval - 1 : to;
                        buckets.Add(new Dictionary<string, object> { { "timeUs", start }, { "count", series.Keys.Count(time => time >= start && time <= end) } });
                        if (end == to || buckets.Count >= 100000)
                        {
                            break;
                        }
                    }
                    Reply(context, 200, new Dictionary<string, object> { { "buckets", buckets } });
                    return;
                }
                default:
                    Reply(context, 404, new Dictionary<string, object> { { "code", "not_found" }, { "message", method + " " + request.Url.AbsolutePath } });
                    return;
            }
        }

        /// <summary>
        /// Stores one point; only /v1/write may create a series.
        /// </summary>
        private static void Put(string path, long timeUs, object status, object value, bool create)
        {
            SortedDictionary<long, Dictionary<string, object>> series;
            if (!Series.TryGetValue(path, out series))
            {
                if (!create)
                {
                    throw new InvalidOperationException("unknown_series " + path);
                }
                series = Series[path] = new SortedDictionary<long, Dictionary<string, object>>();
            }
            series[timeUs] = new Dictionary<string, object> { { "status", Convert.ToInt32(status, CultureInfo.InvariantCulture) }, { "value", value } };
        }

        private static Dictionary<string, object> Point(KeyValuePair<long, Dictionary<string, object>> pair)
        {
            return new Dictionary<string, object> { { "timeUs", pair.Key }, { "status", pair.Value["status"] }, { "value", pair.Value["value"] } };
        }

        private static object GetValueOrDefault(this Dictionary<string, object> map, string key, object fallback)
        {
            object value;
            return map.TryGetValue(key, out value) && value != null ? value : fallback;
        }

        private static void Reply(HttpListenerContext context, int status, object payload)
        {
            var bytes = Encoding.UTF8.GetBytes(Json.Serialize(payload));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }
    }
}
