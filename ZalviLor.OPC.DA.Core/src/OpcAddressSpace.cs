/*
 * Keeps the set of tags a server exposes, keyed case-insensitively by item id, and serves
 * browsing, reads, writes, properties and history over that set. Item ids are dot-separated paths,
 * and every prefix before the last dot is stored in _branches; the browse methods derive child
 * branches and leaves from _branches and the tag keys, so _branches is recomputed whenever tags
 * are added, replaced or removed. Device reads and writes go through each OpcTag's delegates, then
 * the value is cached in _cache and handed to RecordHistory, which appends changed values to the
 * history store and raises HistoryChanged. _syncRoot guards tags, cache and branches, while most
 * history queries call the store directly. GroupItem and BufferedItemSample hold per-item group
 * settings and queued samples.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

namespace ZalviLor.OPC.DA.Core
{
    /// <summary>
    /// Owns the tag table, value cache and branch set, and is the single place where reads and
    /// writes update the cache and history together.
    /// </summary>
    internal sealed class OpcAddressSpace
    {
        /// <summary>
        /// Last value seen per tag, filled by device reads and successful writes. An entry is
        /// dropped when its tag is replaced or removed, so the next cache read falls back to the
        /// device.
        /// </summary>
        private readonly Dictionary<string, OpcItemValue> _cache;
        private readonly Dictionary<string, OpcTag> _tags;
        /// <summary>
        /// Every dotted prefix of every tag id, such as "Area1" and "Area1.Pump" for
        /// "Area1.Pump.Speed". It is derived data and must be rebuilt after any change to _tags, or
        /// browsing will show stale or missing branches.
        /// </summary>
        private readonly HashSet<string> _branches;
        /// <summary>
        /// Guards _tags, _cache and _branches. Monitor locks are reentrant, which lets
        /// TryGetProperty and CreateSnapshot call Read while already holding it.
        /// </summary>
        private readonly object _syncRoot = new object();
        private readonly ITagHistoryStore _historyStore;

        /// <summary>
        /// Raised for every entry RecordHistory produces, even when the store append is skipped. It
        /// runs while _syncRoot is held, and any exception it throws is swallowed so a subscriber
        /// cannot fail a read or write.
        /// </summary>
        public Action<string, TagValueHistoryEntry> HistoryChanged { get; set; }
        public ITagHistoryStore HistoryStore => _historyStore;
        public int HistoryCapacity => _historyStore.Capacity;
        /// <summary>
        /// When true, RecordHistory leaves persistence to whoever handles the write and only raises
        /// HistoryChanged. Explicit inserts through InsertHistoryEntry still go to the store.
        /// </summary>
        public bool ValueHistoryPersistedByWriter { get; set; }

        /// <summary>
        /// A null store falls back to an in-memory store. Definitions that are null or have a blank
        /// ItemId are skipped, and a later definition with the same id, compared
        /// case-insensitively, replaces an earlier one.
        /// </summary>
        public OpcAddressSpace(IEnumerable<OpcTagDefinition> tagDefinitions, ITagHistoryStore historyStore = null)
        {
            _historyStore = historyStore ?? new MemoryHistoryStore();
            _tags = new Dictionary<string, OpcTag>(StringComparer.OrdinalIgnoreCase);

            foreach (var tagDefinition in tagDefinitions ?? Enumerable.Empty<OpcTagDefinition>())
            {
                if (tagDefinition == null || string.IsNullOrWhiteSpace(tagDefinition.ItemId))
                {
                    continue;
                }

                _tags[NormalizeItemId(tagDefinition.ItemId)] = CreateTag(tagDefinition);
            }

            _cache = new Dictionary<string, OpcItemValue>(StringComparer.OrdinalIgnoreCase);
            _branches = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Branches can only be computed once all tags are loaded, so this has to come after
            // the loop.
            RebuildBranches();
            LastUpdateUtc = DateTime.UtcNow;
        }
        /// <summary>
        /// Moves on construction, on every device read (to the reading's timestamp), on writes (to
        /// the caller-supplied timestamp, which can be earlier than the current value) and on tag
        /// add, update and remove.
        /// </summary>
        public DateTime LastUpdateUtc { get; private set; }
        /// <summary>
        /// Only surrounding whitespace is ignored when matching; "a.b" and " A.B " name the same
        /// tag.
        /// </summary>
        public bool Contains(string itemId)
        {
            var normalized = NormalizeItemId(itemId);
            lock (_syncRoot)
            {
                return !string.IsNullOrWhiteSpace(normalized) && _tags.ContainsKey(normalized);
            }
        }

        /// <summary>
        /// The unknown-item check runs first. For a known item, only a blank access path is
        /// accepted, and any non-blank path is rejected.
        /// </summary>
        public int ValidateAccessPath(string itemId, string accessPath)
        {
            var normalized = NormalizeItemId(itemId);
            lock (_syncRoot)
            {
                if (string.IsNullOrWhiteSpace(normalized) || !_tags.ContainsKey(normalized))
                {
                    return HResults.OPC_E_UNKNOWNITEMID;
                }
            }

            return string.IsNullOrWhiteSpace(accessPath)
                ? 0
                : HResults.OPC_E_UNKNOWNPATH;
        }

        /// <summary>
        /// Branch and Leaf list the direct children of the position, by short name. Flat lists
        /// every full item id in the space, regardless of position.
        /// </summary>
        public IEnumerable<string> Browse(string browsePosition, OpcBrowseType browseType)
        {
            lock (_syncRoot)
            {
                var normalizedBranch = NormalizeBranch(browsePosition);

                switch (browseType)
                {
                    case OpcBrowseType.Branch:
                        return GetChildBranches(normalizedBranch);
                    case OpcBrowseType.Leaf:
                        return GetChildLeaves(normalizedBranch);
                    case OpcBrowseType.Flat:
                        return _tags.Keys
                            .OrderBy(key => key, StringComparer.OrdinalIgnoreCase)
                            .ToArray();
                    default:
                        return Enumerable.Empty<string>();
                }
            }
        }

        /// <summary>
        /// newPosition starts out as the normalized current position, so every failure result
        /// leaves the caller where it was.
        /// </summary>
        public OpcBrowseMove MoveBrowsePosition(string currentPosition, OpcBrowseDirection direction, string target, out string newPosition)
        {
            lock (_syncRoot)
            {
                var current = NormalizeBranch(currentPosition);
                newPosition = current;

                switch (direction)
                {
                    case OpcBrowseDirection.Up:
                        if (string.IsNullOrEmpty(current))
                        {
                            return OpcBrowseMove.AlreadyAtBeginning;
                        }
                        // Up drops the last segment, for example "Area1.Pump" becomes "Area1", and
                        // "Area1" becomes the root (empty string).
                        var index = current.LastIndexOf('.');
                        newPosition = index < 0 ? string.Empty : current.Substring(0, index);
                        return OpcBrowseMove.Ok;

                    case OpcBrowseDirection.Down:
                        if (string.IsNullOrWhiteSpace(target))
                        {
                            return OpcBrowseMove.InvalidPath;
                        }
                        // Down is relative: from "Area1" with target "Pump" it checks
                        // "Area1.Pump". It succeeds only into a branch, never into a leaf item.
                        var full = string.IsNullOrEmpty(current) ? target : current + "." + target;
                        full = NormalizeBranch(full);
                        if (!_branches.Contains(full))
                        {
                            return OpcBrowseMove.InvalidPath;
                        }
                        newPosition = full;
                        return OpcBrowseMove.Ok;

                    case OpcBrowseDirection.To:
                        // To is absolute. A blank target moves to the root, and any other target
                        // must be an existing branch.
                        var normalized = NormalizeBranch(target);
                        if (!string.IsNullOrEmpty(normalized) && !_branches.Contains(normalized))
                        {
                            return OpcBrowseMove.InvalidPath;
                        }
                        newPosition = normalized;
                        return OpcBrowseMove.Ok;

                    default:
                        return OpcBrowseMove.InvalidPath;
                }
            }
        }

        /// <summary>
        /// The token is first tried relative to the position, then as a full item id. For example,
        /// at "Area1" the token "Flow" resolves to "Area1.Flow", and "Area2.Level" still resolves
        /// directly when no "Area1.Area2.Level" exists.
        /// </summary>
        public bool TryResolveItemId(string browsePosition, string browseToken, out string itemId)
        {
            lock (_syncRoot)
            {
                itemId = null;
                if (string.IsNullOrWhiteSpace(browseToken))
                {
                    return false;
                }

                var normalizedPosition = NormalizeBranch(browsePosition);
                // NormalizeBranch also strips leading and trailing dots, so a token such as
                // ".Flow" cannot produce a double dot in the combined id.
                var candidate = NormalizeBranch(string.IsNullOrEmpty(normalizedPosition) ? browseToken : normalizedPosition + "." + browseToken);
                if (_tags.ContainsKey(candidate))
                {
                    itemId = candidate;
                    return true;
                }

                var direct = NormalizeItemId(browseToken);
                if (_tags.ContainsKey(direct))
                {
                    itemId = direct;
                    return true;
                }

                return false;
            }
        }

        public bool TryGetTag(string itemId, out OpcTag tag)
        {
            var normalized = NormalizeItemId(itemId);
            lock (_syncRoot)
            {
                // The null fallback is defensive only, because NormalizeItemId never returns null.
                return _tags.TryGetValue(normalized ?? string.Empty, out tag);
            }
        }

        public short GetCanonicalDataType(string itemId)
        {
            OpcTag tag;
            // Unknown items report VT_EMPTY rather than failing, and the two lookups below report
            // 0 in the same case.
            return TryGetTag(itemId, out tag) ? tag.CanonicalDataType : (short)VarEnum.VT_EMPTY;
        }

        public int GetEuType(string itemId)
        {
            OpcTag tag;
            return TryGetTag(itemId, out tag) ? tag.EuType : 0;
        }

        public int GetAccessRights(string itemId)
        {
            OpcTag tag;
            return TryGetTag(itemId, out tag) ? tag.AccessRights : 0;
        }

        public bool TryGetEuRange(string itemId, out double low, out double high)
        {
            OpcTag tag;
            // A range is reported only when EuType is 1 and both bounds are set; in every other
            // case both outputs are 0 and the result is false.
            if (TryGetTag(itemId, out tag) && tag.EuType == 1 && tag.EuLow.HasValue && tag.EuHigh.HasValue)
            {
                low = tag.EuLow.Value;
                high = tag.EuHigh.Value;
                return true;
            }

            low = 0;
            high = 0;
            return false;
        }

        /// <summary>
        /// The root (an empty or blank argument) always counts as present, as do any item id and
        /// any branch.
        /// </summary>
        public bool ContainsBrowseTarget(string itemIdOrBranch)
        {
            var normalized = NormalizeBranch(itemIdOrBranch);
            lock (_syncRoot)
            {
                return string.IsNullOrEmpty(normalized) || _tags.ContainsKey(normalized) || _branches.Contains(normalized);
            }
        }

        /// <summary>
        /// Branches and items are sorted together by name, so they interleave in the result.
        /// Properties are always empty arrays here.
        /// </summary>
        public OpcBrowseElementData[] BrowseElements(string itemIdOrBranch, OpcBrowseFilter filter)
        {
            var normalized = NormalizeBranch(itemIdOrBranch);
            lock (_syncRoot)
            {
                var elements = new List<OpcBrowseElementData>();

                if (filter == OpcBrowseFilter.All || filter == OpcBrowseFilter.Branches)
                {
                    foreach (var name in GetChildBranches(normalized))
                    {
                        var browsePath = string.IsNullOrEmpty(normalized) ? name : normalized + "." + name;
                        elements.Add(new OpcBrowseElementData
                        {
                            Name = name,
                            ItemId = browsePath,
                            HasChildren = HasChildren(browsePath),
                            IsItem = false,
                            Properties = new OpcItemPropertyData[0]
                        });
                    }
                }

                if (filter == OpcBrowseFilter.All || filter == OpcBrowseFilter.Items)
                {
                    foreach (var name in GetChildLeaves(normalized))
                    {
                        var itemId = string.IsNullOrEmpty(normalized) ? name : normalized + "." + name;
                        elements.Add(new OpcBrowseElementData
                        {
                            Name = name,
                            ItemId = itemId,
                            HasChildren = false,
                            IsItem = true,
                            Properties = new OpcItemPropertyData[0]
                        });
                    }
                }

                return elements
                    .OrderBy(element => element.Name, StringComparer.OrdinalIgnoreCase)
                    .ToArray();
            }
        }

        /// <summary>
        /// The default source is the device, so this overload always invokes the tag's reader and
        /// may add a history entry.
        /// </summary>
        public OpcItemValue Read(string itemId)
        {
            return Read(itemId, OpcDataSource.Device);
        }

        /// <summary>
        /// An unknown id returns a value with a null Value and quality 0 instead of an error. A
        /// cache request with no cached entry falls through to a device read.
        /// </summary>
        public OpcItemValue Read(string itemId, OpcDataSource dataSource)
        {
            var normalized = NormalizeItemId(itemId);
            lock (_syncRoot)
            {
                if (string.IsNullOrWhiteSpace(normalized) || !_tags.TryGetValue(normalized, out var tag))
                {
                    return new OpcItemValue(null, 0, DateTime.UtcNow);
                }

                if (dataSource == OpcDataSource.Cache && _cache.TryGetValue(normalized, out var cached))
                {
                    return cached;
                }

                // The reader delegate runs while _syncRoot is held, so a slow reader blocks every
                // other call on this address space.
                var reading = tag.ReadWithMetadata();
                var value = new OpcItemValue(reading.Value, reading.Quality, reading.TimestampUtc);
                // The previous cached value has to be fetched before the cache is overwritten,
                // because RecordHistory compares the old value with the new one.
                _cache.TryGetValue(normalized, out var previous);
                RecordHistory(normalized, previous, value);
                _cache[normalized] = value;
                LastUpdateUtc = reading.TimestampUtc;
                return value;
            }
        }

        public int Write(string itemId, object value)
        {
            // Writes with quality 192 and the current UTC time.
            return Write(itemId, value, (short)OpcDaConstants.OPC_QUALITY_GOOD, DateTime.UtcNow);
        }

        /// <summary>
        /// Checks run in order: unknown item, then the write bit in AccessRights, then the caller's
        /// identity, then type conversion and the tag writer. Only when all succeed are the cache
        /// and history updated.
        /// </summary>
        public int Write(string itemId, object value, short quality, DateTime timestampUtc)
        {
            var normalized = NormalizeItemId(itemId);
            lock (_syncRoot)
            {
                if (string.IsNullOrWhiteSpace(normalized) || !_tags.TryGetValue(normalized, out var tag))
                {
                    return HResults.OPC_E_UNKNOWNITEMID;
                }

                // Bit value 2 of AccessRights is treated as the write permission; a tag with
                // AccessRights 1 is refused here.
                if ((tag.AccessRights & 2) == 0)
                {
                    return HResults.OPC_E_BADRIGHTS;
                }

                try
                {
                    var serverSecurityIid = typeof(IServerSecurity).GUID;
                    // The identity check applies only when a COM call context with IServerSecurity
                    // can be obtained. The client is impersonated so that
                    // WindowsIdentity.GetCurrent returns the caller's account instead of the
                    // server's.
                    if (NativeMethods.CoGetCallContext(ref serverSecurityIid, out var security) >= 0 && security != null)
                    {
                        try
                        {
                            security.ImpersonateClient();
                            using (var identity = WindowsIdentity.GetCurrent())
                            {
                                var accountName = identity?.Name ?? string.Empty;
                                // A blank account name, or any name containing "ANONYMOUS", is
                                // refused.
                                if (string.IsNullOrWhiteSpace(accountName) || accountName.IndexOf("ANONYMOUS", StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    return HResults.OPC_E_BADRIGHTS;
                                }
                            }
                        }
                        catch
                        {
                            return HResults.OPC_E_BADRIGHTS;
                        }
                        finally
                        {
                            // Reverting must happen on every path, including the early returns
                            // above; otherwise the thread would keep running as the client.
                            try { security.RevertToSelf(); } catch { }
                        }
                    }
                }
                catch
                {
                }

                try
                {
                    // Both conversion failures and writer failures land in the catch below. For
                    // example, "abc" written to a VT_I4 tag throws a FormatException, and a tag
                    // with no writer throws InvalidOperationException; both are logged and
                    // reported as bad type.
                    var typedValue = ChangeType(value, tag.CanonicalDataType);
                    tag.Write(typedValue);
                    // The cache stores the converted value with the caller's quality and
                    // timestamp, not a fresh read back from the device.
                    var next = new OpcItemValue(typedValue, quality, timestampUtc);
                    _cache.TryGetValue(normalized, out var previous);
                    RecordHistory(normalized, previous, next);
                    _cache[normalized] = next;
                    LastUpdateUtc = timestampUtc;
                    return 0;
                }
                catch (Exception writeEx)
                {
                    OpcDaServerCom.Log(CoreLogLevel.Warning, "位号写入失败（" + normalized + "），按 OPC_E_BADTYPE 返回。", writeEx);
                    return HResults.OPC_E_BADTYPE;
                }
            }
        }

        /// <summary>
        /// An entry is skipped only when the previous value is non-null and both the quality and
        /// the invariant-culture text match. Comparing text means the double 5 and the int 5 count
        /// as the same value, while any change in quality alone still records an entry.
        /// </summary>
        private void RecordHistory(string normalizedItemId, OpcItemValue previous, OpcItemValue current)
        {
            if (previous.Value != null
                && previous.Quality == current.Quality
                && string.Equals(FormatHistoryValue(previous.Value), FormatHistoryValue(current.Value), StringComparison.Ordinal))
            {
                return;
            }

            var entry = new TagValueHistoryEntry
            {
                Value = FormatHistoryValue(current.Value),
                RawValue = current.Value,
                Quality = current.Quality,
                TimestampUtc = current.TimestampUtc
            };

            if (!ValueHistoryPersistedByWriter)
            {
                _historyStore.Append(normalizedItemId, entry);
            }

            var callback = HistoryChanged;
            if (callback != null)
            {
                // The handler is copied into a local first, so a concurrent unsubscribe between
                // the null check and the call cannot cause a null invocation.
                try { callback(normalizedItemId, entry); } catch { }
            }
        }

        /// <summary>
        /// The invariant culture keeps 1.5 as "1.5" in every locale. Null becomes the literal
        /// "(null)", so a null value never matches a non-null one in the comparison.
        /// </summary>
        private static string FormatHistoryValue(object value)
        {
            return value == null ? "(null)" : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// This method and the history queries below pass the trimmed id straight to the store
        /// without taking _syncRoot. A blank id yields an empty list or 0.
        /// </summary>
        public IList<TagValueHistoryEntry> GetValueHistory(string itemId, int count)
        {
            var normalized = NormalizeItemId(itemId);
            return string.IsNullOrWhiteSpace(normalized) ? new List<TagValueHistoryEntry>() : _historyStore.Latest(normalized, count);
        }

        public int GetHistoryCount(string itemId)
        {
            var normalized = NormalizeItemId(itemId);
            return string.IsNullOrWhiteSpace(normalized) ? 0 : _historyStore.Count(normalized);
        }

        public DateTime? GetOldestHistoryUtc()
        {
            return _historyStore.OldestUtc;
        }

        public IList<TagValueHistoryEntry> GetValueHistoryRange(string itemId, DateTime? startUtc, DateTime? endUtc, bool includeBounds, int maxCount)
        {
            var normalized = NormalizeItemId(itemId);
            return string.IsNullOrWhiteSpace(normalized) ? new List<TagValueHistoryEntry>() : _historyStore.QueryRange(normalized, startUtc, endUtc, includeBounds, maxCount);
        }

        public List<TagValueHistoryEntry> GetStepSamplesAtTimes(string itemId, IList<DateTime> timestampsUtc)
        {
            var normalized = NormalizeItemId(itemId);
            return string.IsNullOrWhiteSpace(normalized) ? new List<TagValueHistoryEntry>() : _historyStore.SampleAt(normalized, timestampsUtc);
        }

        /// <summary>
        /// 写入单条历史样本。
        /// </summary>
        public bool InsertHistoryEntry(string itemId, object value, short quality, DateTime timestampUtc, bool replace)
        {
            // The entry goes straight to the store through Upsert with the caller's replace flag,
            // bypassing the change check, ValueHistoryPersistedByWriter and HistoryChanged. The
            // value is stored as given, without conversion to the tag's type, and the id does not
            // have to be a known tag.
            var normalized = NormalizeItemId(itemId);
            lock (_syncRoot)
            {
                if (string.IsNullOrWhiteSpace(normalized))
                {
                    return false;
                }

                var entry = new TagValueHistoryEntry
                {
                    Value = FormatHistoryValue(value),
                    RawValue = value,
                    Quality = quality,
                    TimestampUtc = timestampUtc
                };

                _historyStore.Upsert(normalized, entry, replace);
                return true;
            }
        }

        /// <summary>
        /// A blank id deletes nothing and returns 0. Otherwise the store's own count is returned.
        /// </summary>
        public int DeleteHistoryRange(string itemId, DateTime? startUtc, DateTime? endUtc)
        {
            var normalized = NormalizeItemId(itemId);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return 0;
            }

            return _historyStore.DeleteRange(normalized, startUtc, endUtc);
        }

        public int DeleteHistoryAtTime(string itemId, DateTime timestampUtc)
        {
            var normalized = NormalizeItemId(itemId);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return 0;
            }

            return _historyStore.DeleteAtTime(normalized, timestampUtc);
        }

        /// <summary>
        /// Each snapshot triggers a device read through CreateSnapshot, so this refreshes the cache
        /// for every tag and may add history entries.
        /// </summary>
        public TagSnapshot[] GetTagSnapshots()
        {
            lock (_syncRoot)
            {
                return _tags.Keys
                    .OrderBy(itemId => itemId, StringComparer.OrdinalIgnoreCase)
                    .Select(CreateSnapshot)
                    .ToArray();
            }
        }

        public bool TryGetTagSnapshot(string itemId, out TagSnapshot snapshot)
        {
            var normalized = NormalizeItemId(itemId);
            lock (_syncRoot)
            {
                snapshot = null;
                if (string.IsNullOrWhiteSpace(normalized) || !_tags.ContainsKey(normalized))
                {
                    return false;
                }

                snapshot = CreateSnapshot(normalized);
                return true;
            }
        }

        /// <summary>
        /// Value, quality and timestamp come from the cache, which falls back to a device read when
        /// the tag has no cached value yet. Ids 6 and any other unlisted id are rejected as
        /// invalid.
        /// </summary>
        public int TryGetProperty(string itemId, int propertyId, out object propertyValue)
        {
            var normalized = NormalizeItemId(itemId);
            lock (_syncRoot)
            {
                propertyValue = null;
                OpcTag tag;
                if (string.IsNullOrWhiteSpace(normalized) || !_tags.TryGetValue(normalized, out tag))
                {
                    return HResults.OPC_E_UNKNOWNITEMID;
                }

                var itemValue = Read(normalized, OpcDataSource.Cache);
                switch (propertyId)
                {
                    case 1:
                        propertyValue = tag.CanonicalDataType;
                        return 0;
                    case 2:
                        propertyValue = itemValue.Value;
                        return 0;
                    case 3:
                        propertyValue = itemValue.Quality;
                        return 0;
                    case 4:
                        propertyValue = itemValue.TimestampUtc;
                        return 0;
                    case 5:
                        propertyValue = tag.AccessRights;
                        return 0;
                    case 7:
                        propertyValue = tag.EuType;
                        return 0;
                    case 8:
                        // The range is returned as a two-element double array, low then high. When
                        // it is not available the value is null and the result is 1 rather than 0.
                        if (tag.EuType == 1 && tag.EuLow.HasValue && tag.EuHigh.HasValue)
                        {
                            propertyValue = new[] { tag.EuLow.Value, tag.EuHigh.Value };
                            return 0;
                        }

                        propertyValue = null;
                        return 1;
                    default:
                        return HResults.OPC_E_UNKNOWNPROPERTYID;
                }
            }
        }

        // 支持在运行时增/删/改位号（线程安全）
        public bool TryAddTag(OpcTagDefinition tagDefinition)
        {
            return TryUpsertTag(tagDefinition, requireExisting: false, allowReplace: false);
        }

        /// <summary>
        /// The flags select the behaviour: add fails if the id exists, update fails if it is
        /// missing, and add-or-update always stores the tag.
        /// </summary>
        public bool TryUpdateTag(OpcTagDefinition tagDefinition)
        {
            return TryUpsertTag(tagDefinition, requireExisting: true, allowReplace: true);
        }

        public bool TryAddOrUpdateTag(OpcTagDefinition tagDefinition)
        {
            return TryUpsertTag(tagDefinition, requireExisting: false, allowReplace: true);
        }

        /// <summary>
        /// Only the tag and its cached value are dropped; its history stays in the store and is
        /// still returned by the history queries.
        /// </summary>
        public bool TryRemoveTag(string itemId)
        {
            var normalized = NormalizeItemId(itemId);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return false;
            }

            lock (_syncRoot)
            {
                if (!_tags.Remove(normalized))
                {
                    return false;
                }

                _cache.Remove(normalized);
                RebuildBranches();
                LastUpdateUtc = DateTime.UtcNow;
                return true;
            }
        }

        private bool TryUpsertTag(OpcTagDefinition tagDefinition, bool requireExisting, bool allowReplace)
        {
            if (!IsValidTagDefinition(tagDefinition))
            {
                return false;
            }

            var normalized = NormalizeItemId(tagDefinition.ItemId);
            // The tag is built before taking the lock, so a new definition only becomes visible
            // through the single assignment below.
            var tag = CreateTag(tagDefinition, normalized);

            lock (_syncRoot)
            {
                var exists = _tags.ContainsKey(normalized);
                if (requireExisting && !exists)
                {
                    return false;
                }

                if (!allowReplace && exists)
                {
                    return false;
                }

                _tags[normalized] = tag;
                // A replaced tag may have a new type or reader, so its cached value is dropped
                // instead of being served under the new definition.
                _cache.Remove(normalized);
                RebuildBranches();
                LastUpdateUtc = DateTime.UtcNow;
                return true;
            }
        }

        /// <summary>
        /// Numeric conversions go through Convert with the invariant culture, so they round and
        /// range-check. For example, 2.5 becomes 2 for VT_I4 (round half to even), and 70000 for
        /// VT_I2 throws an OverflowException. Types not listed here pass through unchanged, and
        /// null stays null for every type.
        /// </summary>
        private static object ChangeType(object value, short canonicalDataType)
        {
            if (value == null)
            {
                return null;
            }

            switch ((VarEnum)canonicalDataType)
            {
                case VarEnum.VT_BOOL:
                    return Convert.ToBoolean(value, CultureInfo.InvariantCulture);
                case VarEnum.VT_I2:
                    return Convert.ToInt16(value, CultureInfo.InvariantCulture);
                case VarEnum.VT_I4:
                    return Convert.ToInt32(value, CultureInfo.InvariantCulture);
                case VarEnum.VT_R4:
                    return Convert.ToSingle(value, CultureInfo.InvariantCulture);
                case VarEnum.VT_R8:
                    return Convert.ToDouble(value, CultureInfo.InvariantCulture);
                case VarEnum.VT_DATE:
                    return value is DateTime ? value : Convert.ToDateTime(value, CultureInfo.InvariantCulture);
                case VarEnum.VT_BSTR:
                    return Convert.ToString(value, CultureInfo.InvariantCulture);
                default:
                    return value;
            }
        }

        /// <summary>
        /// Returns null if the tag disappears. Otherwise it performs a device read, which also
        /// updates the cache and history. The type is given as the VarEnum name, for example
        /// "VT_R8", and a null value as an empty string.
        /// </summary>
        private TagSnapshot CreateSnapshot(string itemId)
        {
            OpcTag tag;
            if (!TryGetTag(itemId, out tag))
            {
                return null;
            }

            var value = Read(itemId);
            return new TagSnapshot
            {
                ItemId = itemId,
                Value = value.Value == null ? string.Empty : Convert.ToString(value.Value, CultureInfo.InvariantCulture),
                CanonicalDataType = ((VarEnum)tag.CanonicalDataType).ToString(),
                Quality = value.Quality,
                TimestampUtc = value.TimestampUtc,
                AccessRights = tag.AccessRights
            };
        }

        private IEnumerable<string> GetChildBranches(string browsePosition)
        {
            // Skips the parent path and its dot: at "Area1" the prefix length is 6, so
            // "Area1.Pump" yields "Pump". At the root nothing is skipped.
            var prefixLength = string.IsNullOrEmpty(browsePosition) ? 0 : browsePosition.Length + 1;
            return _branches
                .Where(branch => IsDirectChildBranch(browsePosition, branch))
                .Select(branch => branch.Substring(prefixLength))
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        private IEnumerable<string> GetChildLeaves(string browsePosition)
        {
            var prefixLength = string.IsNullOrEmpty(browsePosition) ? 0 : browsePosition.Length + 1;
            return _tags.Keys
                .Where(itemId => IsDirectChildLeaf(browsePosition, itemId))
                .Select(itemId => itemId.Substring(prefixLength))
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        /// <summary>
        /// Every id contributes all of its prefixes except itself. "A.B.C" adds "A" and "A.B",
        /// while a single-segment id such as "Tag1" adds no branch.
        /// </summary>
        private void RebuildBranches()
        {
            _branches.Clear();

            foreach (var itemId in _tags.Keys)
            {
                var parts = itemId.Split('.');
                var sb = new StringBuilder();
                for (var i = 0; i < parts.Length - 1; i++)
                {
                    if (sb.Length > 0)
                    {
                        sb.Append('.');
                    }

                    sb.Append(parts[i]);
                    _branches.Add(sb.ToString());
                }
            }
        }

        /// <summary>
        /// At the root, a direct child has no dot. Under a parent, the name must start with the
        /// parent plus a dot and have no further dot in the rest, so "A.B" is a child of "A" but
        /// "A.B.C" is not.
        /// </summary>
        private static bool IsDirectChildBranch(string browsePosition, string branch)
        {
            var normalizedParent = NormalizeBranch(browsePosition);
            if (string.IsNullOrEmpty(normalizedParent))
            {
                return branch.IndexOf('.') < 0;
            }

            if (!branch.StartsWith(normalizedParent + ".", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var remainder = branch.Substring(normalizedParent.Length + 1);
            return remainder.IndexOf('.') < 0;
        }

        /// <summary>
        /// Applies the same rule as IsDirectChildBranch, but to tag ids: at the root only
        /// single-segment ids count as leaves.
        /// </summary>
        private static bool IsDirectChildLeaf(string browsePosition, string itemId)
        {
            var normalizedParent = NormalizeBranch(browsePosition);
            if (string.IsNullOrEmpty(normalizedParent))
            {
                return itemId.IndexOf('.') < 0;
            }

            if (!itemId.StartsWith(normalizedParent + ".", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var remainder = itemId.Substring(normalizedParent.Length + 1);
            return remainder.IndexOf('.') < 0;
        }

        private bool HasChildren(string browsePath)
        {
            return GetChildBranches(browsePath).Any() || GetChildLeaves(browsePath).Any();
        }

        private static string NormalizeBranch(string path)
        {
            // Trims whitespace first and then dots, so " .Area1. " becomes "Area1". Blank input
            // maps to the root.
            return string.IsNullOrWhiteSpace(path) ? string.Empty : path.Trim().Trim('.');
        }

        /// <summary>
        /// Only trims surrounding whitespace; unlike NormalizeBranch it keeps dots, and blank or
        /// null input becomes an empty string.
        /// </summary>
        internal static string NormalizeItemId(string itemId)
        {
            return string.IsNullOrWhiteSpace(itemId) ? string.Empty : itemId.Trim();
        }

        private static bool IsValidTagDefinition(OpcTagDefinition tagDefinition)
        {
            return tagDefinition != null && !string.IsNullOrWhiteSpace(tagDefinition.ItemId);
        }

        /// <summary>
        /// A null definition gives a null id here, but the overload below still dereferences the
        /// definition, so callers must pass a non-null one.
        /// </summary>
        private static OpcTag CreateTag(OpcTagDefinition tagDefinition)
        {
            return CreateTag(tagDefinition, NormalizeItemId(tagDefinition == null ? null : tagDefinition.ItemId));
        }

        private static OpcTag CreateTag(OpcTagDefinition tagDefinition, string normalizedItemId)
        {
            return new OpcTag(
                normalizedItemId,
                tagDefinition.CanonicalDataType,
                tagDefinition.AccessRights,
                tagDefinition.EuType,
                tagDefinition.EuLow,
                tagDefinition.EuHigh,
                tagDefinition.Reader,
                tagDefinition.Writer,
                tagDefinition.ReaderWithMetadata);
        }
    }

    /// <summary>
    /// Wraps the read and write delegates of one tag together with its fixed type, access rights
    /// and range metadata. The definition values never change after construction.
    /// </summary>
    internal sealed class OpcTag
    {
        private readonly Func<object> _reader;
        private readonly Action<object> _writer;
        private readonly Func<TagReading> _readerWithMetadata;
        public OpcTag(string itemId, short canonicalDataType, int accessRights, int euType, double? euLow, double? euHigh, Func<object> reader, Action<object> writer, Func<TagReading> readerWithMetadata = null)
        {
            ItemId = itemId;
            CanonicalDataType = canonicalDataType;
            AccessRights = accessRights;
            EuType = euType;
            EuLow = euLow;
            EuHigh = euHigh;
            _reader = reader;
            _writer = writer;
            _readerWithMetadata = readerWithMetadata;
        }

        public string ItemId { get; private set; }
        public short CanonicalDataType { get; private set; }
        public int AccessRights { get; private set; }
        public int EuType { get; private set; }
        public double? EuLow { get; private set; }
        public double? EuHigh { get; private set; }

        public object Read()
        {
            // A tag without a reader reads as null rather than failing.
            return _reader == null ? null : _reader();
        }

        public TagReading ReadWithMetadata()
        {
            // When no metadata reader is supplied, the plain reader's value is paired with quality
            // 192 and the current UTC time.
            return _readerWithMetadata != null
                ? _readerWithMetadata()
                : new TagReading(Read(), (short)OpcDaConstants.OPC_QUALITY_GOOD, DateTime.UtcNow);
        }

        public void Write(object value)
        {
            // This exception reaches OpcAddressSpace.Write, which reports it as bad type.
            if (_writer == null)
            {
                throw new InvalidOperationException();
            }

            _writer(value);
        }
    }

    /// <summary>
    /// Per-item settings for a client group, plus a queue of buffered samples that starts empty.
    /// MaxBufferedSamples defaults to 32.
    /// </summary>
    internal sealed class GroupItem
    {
        public GroupItem()
        {
            BufferedSamples = new Queue<BufferedItemSample>();
            MaxBufferedSamples = 32;
        }

        public int ServerHandle { get; set; }
        public int ClientHandle { get; set; }
        public string ItemId { get; set; }
        public bool Active { get; set; }
        public short RequestedDataType { get; set; }
        public float? PercentDeadband { get; set; }
        public int SamplingRate { get; set; }
        public bool BufferEnabled { get; set; }
        public DateTime LastSampleTimeUtc { get; set; }
        public DateTime LastBufferedSampleTimeUtc { get; set; }
        public DateTime LastBufferedQueueTimeUtc { get; set; }
        public int MaxBufferedSamples { get; set; }
        public Queue<BufferedItemSample> BufferedSamples { get; private set; }
    }

    /// <summary>
    /// A single queued value with its quality and UTC timestamp, as held in
    /// GroupItem.BufferedSamples.
    /// </summary>
    internal sealed class BufferedItemSample
    {
        public object Value { get; set; }
        public short Quality { get; set; }
        public DateTime TimestampUtc { get; set; }
    }
}
