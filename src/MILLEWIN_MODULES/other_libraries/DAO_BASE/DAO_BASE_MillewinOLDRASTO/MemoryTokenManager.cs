/*
 * Caches tokens in memory under the key tokenName + "_" + cf, with expiry times held in a parallel
 * dictionary under the same key.
 */
using System;
using System.Collections.Generic;
using Millennium.Millewin.Contract;

namespace DAO_BASE
{
    public class MemoryTokenManager : ITokenManager
    {
        private Dictionary<string, object> tokensMap = new Dictionary<string, object>();
        private Dictionary<string, DateTime> expiresMap = new Dictionary<string, DateTime>();

        public T GetToken<T>(string tokenName, string cf)
        {
            T token = default(T);

            string key = tokenName + "_" + cf;
            // An absent or expired token yields default(T), which is null for reference types. A
            // stored value of another type throws InvalidCastException on the cast.
            if (tokensMap.ContainsKey(key) && DateTime.Now < expiresMap[key])
            {
                token = (T)tokensMap[key];
            }

            return token;
        }

        public bool PutToken<T>(T token, string tokenName, string cf, DateTime Expires)
        {
            string key = tokenName + "_" + cf;

            if (tokensMap.ContainsKey(key))
            {
                tokensMap.Remove(key);
            }

            tokensMap.Add(key, token);
            // The indexer adds or replaces the expiry, so repeating PutToken for the same key
            // refreshes it.
            expiresMap[key] = Expires;

            return true;
        }

        public bool RemoveToken(string tokenName, string cf)
        {
            string key = tokenName + "_" + cf;
            // Only the token entry is removed; the leftover expiry has no effect because GetToken
            // checks tokensMap first.
            if (tokensMap.ContainsKey(key))
            {
                return tokensMap.Remove(key);
            }
            return true;
        }
    }
}
