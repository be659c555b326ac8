/*
 * Copying helpers: the list overload calls each element's Clone, and the generic one round-trips
 * through Json.NET, so only what Json.NET serializes and can rebuild survives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace JALRINOR.Core.Api.Elvito.Helpers
{
    public static class Extensions
    {
        public static List<T> Clone<T>(this List<T> listToClone) where T : ICloneable
        {
            return listToClone.Select(item => (T)item.Clone()).ToList();
        }

        public static T Clone<T> (this T source)
        {
            string json = JsonConvert.SerializeObject(source);
            return JsonConvert.DeserializeObject<T>(json);
        }

    }
}
