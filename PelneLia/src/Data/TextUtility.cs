using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using YamlDotNet.Core;
using YamlDotNet.RepresentationModel;

namespace PelneLia.Data {
    public static class TextUtility {

        /// <summary>
        /// Parses JSON, else YAML, into an object. YAML plain scalars become null, Boolean or
        /// numeric values where they read as such; an empty text is an empty object.
        /// </summary>
        public static JObject ParseYamlOrJson(string text) {
            try {
                return JObject.Parse(text);
            }
            catch (JsonReaderException) {
            }
            YamlStream yaml = new YamlStream();
            yaml.Load(new StringReader(text));
            if (yaml.Documents.Count == 0)
                return new JObject();
            return (JObject)ToJToken(yaml.Documents[0].RootNode);
        }

        private static JToken ToJToken(YamlNode node) {
            YamlMappingNode map = node as YamlMappingNode;
            if (map != null) {
                JObject obj = new JObject();
                foreach (var entry in map.Children)
                    obj[((YamlScalarNode)entry.Key).Value] = ToJToken(entry.Value);
                return obj;
            }
            YamlSequenceNode seq = node as YamlSequenceNode;
            if (seq != null)
                return new JArray(seq.Children.Select(ToJToken));
            YamlScalarNode scalar = (YamlScalarNode)node;
            string v = scalar.Value;
            if (scalar.Style != ScalarStyle.Plain)
                return new JValue(v);
            if (v == "" || v == "~" || v == "null")
                return JValue.CreateNull();
            bool b;
            if (bool.TryParse(v, out b))
                return new JValue(b);
            long l;
            if (long.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out l))
                return new JValue(l);
            double d;
            if (double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                return new JValue(d);
            return new JValue(v);
        }

        /// <summary>
        /// Base64 with the URL-safe alphabet and no padding.
        /// </summary>
        public static string ToBase64UrlEncoded(byte[] data) {
            return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>
        /// The MD5 hash of the text's UTF-8 bytes in lowercase hex.
        /// </summary>
        public static string ToMD5Hash(string text) {
            return ToMD5Hash(Encoding.UTF8.GetBytes(text));
        }

        public static string ToMD5Hash(byte[] data) {
            using (MD5 md5 = MD5.Create())
                return ToHex(md5.ComputeHash(data));
        }

        /// <summary>
        /// The SHA-256 hash of the text's UTF-8 bytes in lowercase hex.
        /// </summary>
        public static string Hash(string text) {
            using (SHA256 sha = SHA256.Create())
                return ToHex(sha.ComputeHash(Encoding.UTF8.GetBytes(text)));
        }

        private static string ToHex(byte[] hash) {
            StringBuilder sb = new StringBuilder();
            foreach (byte b in hash)
                sb.Append(b.ToString("x2"));
            return sb.ToString();
        }
    }
}
