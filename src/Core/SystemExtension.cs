using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;

namespace dalnefen.Toolkit14
{
    public static class SystemExtension
    {
        /// <summary>
        /// The value saved under key, or null when it is missing.
        /// </summary>
        public static string TryGetValue(this Dictionary<string, string> pairs, string key)
        {
            // The lookup is delegated to MediaCategorizedHelper.GetStringValueByKey.
            return ScorpioPlayer.Core.MediaCategorizedHelper.GetStringValueByKey(pairs, key);
        }

        /// <summary>
        /// True for a non-null sequence (or string) with at least one item.
        /// </summary>
        public static bool IsNotEmptyItems<T>(this IEnumerable<T> items)
        {
            return items != null && items.Any();
        }

        public static bool IsEmptyItems<T>(this IEnumerable<T> items)
        {
            return !items.IsNotEmptyItems();
        }

        public static bool IsNotNull(this object value)
        {
            return value != null;
        }

        public static string IfEmptyUse(this string value, string fallback)
        {
            // A string is a sequence of chars, so both null and "" give the fallback.
            return value.IsNotEmptyItems() ? value : fallback;
        }

        public static string ToJSONString(this object value, bool indented = false, bool ignoreNull = false)
        {
            return JsonConvert.SerializeObject(value, indented ? Formatting.Indented : Formatting.None,
                new JsonSerializerSettings { NullValueHandling = ignoreNull ? NullValueHandling.Ignore : NullValueHandling.Include });
        }

        public static T FromJSONObject<T>(this string json)
        {
            // Null or "" gives default(T) without calling the parser; text that is only whitespace
            // still goes to the parser.
            return json.IsNotEmptyItems() ? JsonConvert.DeserializeObject<T>(json) : default;
        }

        /// <summary>
        /// Reads the JSON into the shape of the given (often anonymous) template.
        /// </summary>
        public static T FromJSONObject<T>(this string json, T template)
        {
            // Empty input gives back the template object itself.
            return json.IsNotEmptyItems() ? JsonConvert.DeserializeAnonymousType(json, template) : template;
        }

        public static bool IsEqualToInsensitive(this string value, string other)
        {
            return string.Equals(value, other, System.StringComparison.OrdinalIgnoreCase);
        }

        public static byte[] FromBase64ToBytes(this string base64)
        {
            return System.Convert.FromBase64String(base64);
        }

        public static JObject FromJObject(this string json)
        {
            return JObject.Parse(json);
        }

        /// <summary>
        /// The text of the value under the keys, one level each, e.g. ("data", "signedTransactionInfo");
        /// null when one is missing.
        /// </summary>
        public static string FromJSONObjectKeys(this string json, params string[] keys)
        {
            // Empty input starts with a null token, which stays null through the loop, so the
            // result is null.
            JToken token = json.IsNotEmptyItems() ? JToken.Parse(json) : null;
            foreach (var key in keys)
            {
                // A key applied to an array, a string or a missing value gives null rather than
                // throwing, and once null the token stays null.
                token = (token as JObject)?[key];
            }
            if (token == null || token.Type == JTokenType.Null)
            {
                return null;
            }
            if (token.Type == JTokenType.String)
            {
                // String values come back without their JSON quotes.
                return (string)token;
            }
            // Anything else comes back as compact JSON, e.g. {"a":1} or 42.
            return token.ToString(Formatting.None);
        }

        public static void AddPropertyObject(this JObject target, string name, JObject value)
        {
            target[name] = value;
        }

        public static T DequeueOrDefaultEX<T>(this Queue<T> queue)
        {
            // A null or empty queue gives default(T).
            return queue != null && queue.TryDequeue(out var item) ? item : default;
        }
    }
}

namespace dalnefen.Toolkit
{
    public static class Extension
    {
        public static IEnumerable<T> AsIEnumerableEX<T>(this T item)
        {
            // The item is yielded each time the sequence is enumerated; nothing runs until then.
            yield return item;
        }

        public static T[] AsArrayEX<T>(this T item)
        {
            return new[] { item };
        }
    }
}

namespace System
{
    public static class SystemExtension
    {
        public static string[] ReadAllLines(this string text)
        {
            // Splits on '\n' and drops a trailing '\r', so "a\r\nb" and "a\nb" both give
            // ["a","b"]; a trailing newline gives a final "". Null gives an empty array.
            return text?.Split('\n').Select(c => c.TrimEnd('\r')).ToArray() ?? new string[0];
        }
    }
}
