/*
 * Holds a list of history entries per tag in a dictionary, and one lock object serializes every
 * read and write. Writers go through GetOrCreate and then Trim, which drops entries from the front
 * until the list fits the capacity fixed at construction. Readers treat each list as running from
 * oldest to newest. Upsert inserts in time order, but Append adds at the end, so order holds there
 * only if callers append non-decreasing timestamps. Range queries, sampling and OldestUtc all read
 * list position as time order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ZalviLor.OPC.DA.Core
{
    public sealed class MemoryHistoryStore : ITagHistoryStore
    {
        public const int MinCapacity = 20;
        public const int DefaultCapacity = 1000;
        /// <summary>
        /// Clamped to 20..1,000,000 on every path; the limit applies to each tag's list separately,
        /// not to all tags together.
        /// </summary>
        private readonly int _capacity;
        /// <summary>
        /// Capacity is read from the environment once here and never changes for the life of the
        /// store.
        /// </summary>
        public MemoryHistoryStore()
            : this(ResolveCapacityFromEnvironment())
        {
        }

        /// <summary>
        /// Keys compare ordinally and ignore case, so "Tag1" and "TAG1" share one history.
        /// </summary>
        private readonly Dictionary<string, List<TagValueHistoryEntry>> _histories = new Dictionary<string, List<TagValueHistoryEntry>>(StringComparer.OrdinalIgnoreCase);
        private readonly object _syncRoot = new object();

        public MemoryHistoryStore(int capacity)
        {
            // Clamps the requested size, e.g. 5 becomes 20 and 2,000,000 becomes 1,000,000.
            _capacity = Math.Max(MinCapacity, Math.Min(capacity, 1000000));
        }

        public string Kind
        {
            get { return "memory"; }
        }

        public int Capacity
        {
            get { return _capacity; }
        }

        /// <summary>
        /// 從環境變數讀取 HDA 緩衝數量；未設定或非法時回退 1,000 筆。
        /// 這裡刻意在建構時讀取，確保啟動時一次決定容量，避免執行中途容量漂移。
        /// </summary>
        private static int ResolveCapacityFromEnvironment()
        {
            string value = Environment.GetEnvironmentVariable("SELVIRIO_HDA_CAPACITY");
            int capacity;
            // Whitespace is trimmed and parsing uses the invariant culture; a parsed value such as
            // 0 or -3 is not rejected but is raised to 20 below.
            if (string.IsNullOrWhiteSpace(value) || !int.TryParse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out capacity))
            {
                return DefaultCapacity;
            }

            return Math.Max(MinCapacity, Math.Min(capacity, 1000000));
        }

        public void Append(string tag, TagValueHistoryEntry entry)
        {
            lock (_syncRoot)
            {
                List<TagValueHistoryEntry> history = GetOrCreate(tag);
                // Added at the end without any time-order check; Trim then evicts from index 0.
                history.Add(entry);
                Trim(history);
            }
        }

        public void Upsert(string tag, TagValueHistoryEntry entry, bool replace)
        {
            lock (_syncRoot)
            {
                List<TagValueHistoryEntry> history = GetOrCreate(tag);
                if (replace)
                {
                    // 替換資料時，先移除同一個時間點，再把新資料插入正確時間順序。
                    history.RemoveAll(existing => existing.TimestampUtc == entry.TimestampUtc);
                }

                // Finds the first strictly later entry, so the new entry lands after any with the
                // same timestamp; with replace false, two entries at 10:00 stay side by side, the
                // newer one second.
                int insertAt = history.FindIndex(existing => existing.TimestampUtc > entry.TimestampUtc);
                if (insertAt < 0)
                {
                    history.Add(entry);
                }
                else
                {
                    history.Insert(insertAt, entry);
                }

                // If the list is over capacity, the earliest entries go, and that can include the
                // one just inserted when it is the oldest.
                Trim(history);
            }
        }

        public IList<TagValueHistoryEntry> Latest(string tag, int count)
        {
            lock (_syncRoot)
            {
                List<TagValueHistoryEntry> history;
                if (!_histories.TryGetValue(tag, out history))
                {
                    return new List<TagValueHistoryEntry>();
                }

                // Returns newest first, with count clamped to 1..capacity: 0 or a negative count
                // still yields one entry, and 5000 with capacity 1000 yields at most 1000.
                return Enumerable.Reverse(history).Take(Math.Max(1, Math.Min(count, _capacity))).ToList();
            }
        }

        public IList<TagValueHistoryEntry> QueryRange(string tag, DateTime? startUtc, DateTime? endUtc, bool includeBounds, int maxCount)
        {
            lock (_syncRoot)
            {
                List<TagValueHistoryEntry> history;
                if (!_histories.TryGetValue(tag, out history) || history.Count == 0)
                {
                    return new List<TagValueHistoryEntry>();
                }

                IEnumerable<TagValueHistoryEntry> query = history;
                if (startUtc.HasValue)
                {
                    // Both bounds are inclusive, and each one left null leaves that side open.
                    query = query.Where(entry => entry.TimestampUtc >= startUtc.Value);
                }
                if (endUtc.HasValue)
                {
                    query = query.Where(entry => entry.TimestampUtc <= endUtc.Value);
                }

                List<TagValueHistoryEntry> result = query.ToList();
                // Bounding entries are added only when something fell inside the range; an empty
                // window returns empty even if neighbours exist.
                if (includeBounds && result.Count > 0)
                {
                    if (startUtc.HasValue)
                    {
                        // Takes the nearest entry before the start by list position.
                        TagValueHistoryEntry previous = history.LastOrDefault(entry => entry.TimestampUtc < startUtc.Value);
                        if (previous != null)
                        {
                            result.Insert(0, previous);
                        }
                    }
                    if (endUtc.HasValue)
                    {
                        // Takes the first entry after the end by list position.
                        TagValueHistoryEntry next = history.FirstOrDefault(entry => entry.TimestampUtc > endUtc.Value);
                        if (next != null)
                        {
                            result.Add(next);
                        }
                    }
                }

                // Keeps the last maxCount items, e.g. 12 results with maxCount 5 keep items 8 to
                // 12, so a leading bound entry is dropped first; zero or a negative value means no
                // limit.
                if (maxCount > 0 && result.Count > maxCount)
                {
                    result = result.Skip(result.Count - maxCount).ToList();
                }

                return result;
            }
        }

        public List<TagValueHistoryEntry> SampleAt(string tag, IList<DateTime> timestampsUtc)
        {
            var samples = new List<TagValueHistoryEntry>();
            lock (_syncRoot)
            {
                List<TagValueHistoryEntry> history;
                if (!_histories.TryGetValue(tag, out history) || timestampsUtc == null)
                {
                    return samples;
                }

                foreach (DateTime timestampUtc in timestampsUtc)
                {
                    // Holds the last value at or before each requested time; times earlier than
                    // the first entry are skipped, so the output can be shorter than the input.
                    TagValueHistoryEntry curve = history.LastOrDefault(entry => entry.TimestampUtc <= timestampUtc);
                    if (curve == null)
                    {
                        continue;
                    }

                    // Builds a new entry stamped with the requested time, so the stored entry
                    // keeps its own timestamp.
                    samples.Add(new TagValueHistoryEntry
                    {
                        Value = curve.Value,
                        RawValue = curve.RawValue,
                        Quality = curve.Quality,
                        TimestampUtc = timestampUtc
                    });
                }
            }

            return samples;
        }

        public int DeleteAtTime(string tag, DateTime timestampUtc)
        {
            lock (_syncRoot)
            {
                List<TagValueHistoryEntry> history;
                // Removes every entry at exactly that time, so duplicates left by Upsert all go;
                // returns the number removed.
                return !_histories.TryGetValue(tag, out history) ? 0 : history.RemoveAll(entry => entry.TimestampUtc == timestampUtc);
            }
        }

        public int DeleteRange(string tag, DateTime? startUtc, DateTime? endUtc)
        {
            lock (_syncRoot)
            {
                List<TagValueHistoryEntry> history;
                if (!_histories.TryGetValue(tag, out history))
                {
                    return 0;
                }

                // Both bounds null clears the whole list but keeps the key, so QuerySeriesIds
                // still lists the tag.
                return history.RemoveAll(entry =>
                    (!startUtc.HasValue || entry.TimestampUtc >= startUtc.Value) &&
                    (!endUtc.HasValue || entry.TimestampUtc <= endUtc.Value));
            }
        }

        public IList<string> QuerySeriesIds()
        {
            lock (_syncRoot)
            {
                var tags = new List<string>(_histories.Keys);
                // Sorts ordinally by the stored key, which keeps the casing of the first write for
                // that tag.
                tags.Sort(string.CompareOrdinal);
                return tags;
            }
        }

        public int Count(string tag)
        {
            lock (_syncRoot)
            {
                List<TagValueHistoryEntry> history;
                return _histories.TryGetValue(tag, out history) ? history.Count : 0;
            }
        }

        public DateTime? OldestUtc
        {
            get
            {
                lock (_syncRoot)
                {
                    DateTime? oldest = null;
                    foreach (List<TagValueHistoryEntry> history in _histories.Values)
                    {
                        if (history.Count == 0)
                        {
                            continue;
                        }

                        // The first element of each list is taken as its oldest, relying on time
                        // order.
                        DateTime value = history[0].TimestampUtc;
                        if (!oldest.HasValue || value < oldest.Value)
                        {
                            oldest = value;
                        }
                    }

                    return oldest;
                }
            }
        }

        private List<TagValueHistoryEntry> GetOrCreate(string tag)
        {
            List<TagValueHistoryEntry> history;
            if (!_histories.TryGetValue(tag, out history))
            {
                history = new List<TagValueHistoryEntry>();
                _histories[tag] = history;
            }

            return history;
        }

        private void Trim(List<TagValueHistoryEntry> history)
        {
            while (history.Count > _capacity)
            {
                // Removes from the front one at a time, and each RemoveAt shifts the rest of the
                // list down.
                history.RemoveAt(0);
            }
        }
    }
}
