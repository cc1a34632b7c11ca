/*
 * Chooses a history store by name: "engine" with a non-blank endpoint builds the engine-backed
 * store from endpoint, timeout and key, and anything else gets a memory store.
 */
using System;

namespace ZalviLor.OPC.DA.Core
{
    public static class HistoryStoreFactory
    {
        public static ITagHistoryStore Create(string name)
        {
            // With no endpoint passed, this overload always returns the memory store.
            return Create(name, null, 5000, null);
        }

        public static ITagHistoryStore Create(string name, string endpoint, int timeoutMs)
        {
            return Create(name, endpoint, timeoutMs, null);
        }

        public static ITagHistoryStore Create(string name, string endpoint, int timeoutMs, string apiKey)
        {
            if (string.Equals(name, "engine", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(endpoint))
            {
                return new TsFileHistoryStore(endpoint, timeoutMs, apiKey);
            }

            return new MemoryHistoryStore();
        }
    }
}
