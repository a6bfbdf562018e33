/*
 * Keeps model caches keyed by name and turns the ones asked for into a single JSON object, one
 * array per model.
 */
using Newtonsoft.Json.Linq;
using GarsaTec.Definitions;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace GarsaTec.Implementations
{
    public class CacheFactory
    {
        private ConcurrentDictionary<string, ICacheService<object>> CacheServices { get; }
        public CacheFactory()
        {
            CacheServices = [];
        }
        public void Add(string key, ICacheService<object> cacheService)
        {
            // Null services are dropped, and TryAdd leaves an existing key untouched, so the first
            // service added under a name stays.
            if (cacheService != null)
                CacheServices.TryAdd(key, cacheService);
        }
        public JObject GetModels(IEnumerable<string> modelNames)
        {
            return CacheServices.Aggregate(new JObject(), (result, current) =>
                  {
                      var (modelName, cacheService) = current;
                      // Names with no cache add no property, so asking for [A, B] when only A is
                      // registered yields an object holding just A.
                      if (modelNames.Contains(modelName))
                          result.Add(modelName, JArray.FromObject(cacheService.GetAll()));
                      return result;
                  }
              );
        }
    }
}
