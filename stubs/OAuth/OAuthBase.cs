// Stand-in for the OAuthBase helper library (namespace OAuth) that DropBox/OAuthHelper.cs calls:
// OAuth 1.0 request signing by HMAC-SHA1 (RFC 5849: base string of method, URL and the sorted,
// percent-encoded parameters; key of the encoded consumer and token secrets).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace OAuth
{
    public class OAuthBase
    {
        public enum SignatureTypes { HMACSHA1 }

        static string Enc(string s) { return Uri.EscapeDataString(s ?? ""); }
        static string Dec(string s) { return Uri.UnescapeDataString(s.Replace('+', ' ')); }

        public string GenerateNonce() { return Guid.NewGuid().ToString("N"); }
        public string GenerateTimeStamp() { return DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(); }

        public string GenerateSignature(Uri url, string consumerKey, string consumerSecret, string token, string tokenSecret, string httpMethod,
            string timeStamp, string nonce, SignatureTypes signatureType, out string normalizedUrl, out string normalizedRequestParameters)
        {
            var ps = new List<KeyValuePair<string, string>>();
            // Query parameters that start with oauth_, other than oauth_signature, stay in the
            // signed set in this stub. The OAuthBase library drops every query parameter that
            // starts with oauth_.
            foreach (var part in url.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                int i = part.IndexOf('=');
                var k = Dec(i < 0 ? part : part.Substring(0, i));
                if (k != "oauth_signature") ps.Add(new KeyValuePair<string, string>(k, i < 0 ? "" : Dec(part.Substring(i + 1))));
            }
            ps.Add(new KeyValuePair<string, string>("oauth_consumer_key", consumerKey));
            ps.Add(new KeyValuePair<string, string>("oauth_nonce", nonce));
            ps.Add(new KeyValuePair<string, string>("oauth_signature_method", "HMAC-SHA1"));
            ps.Add(new KeyValuePair<string, string>("oauth_timestamp", timeStamp));
            if (!string.IsNullOrEmpty(token)) ps.Add(new KeyValuePair<string, string>("oauth_token", token));
            ps.Add(new KeyValuePair<string, string>("oauth_version", "1.0"));
            normalizedRequestParameters = string.Join("&", ps.Select(p => new { k = Enc(p.Key), v = Enc(p.Value) })
                .OrderBy(p => p.k, StringComparer.Ordinal).ThenBy(p => p.v, StringComparer.Ordinal).Select(p => p.k + "=" + p.v));
            normalizedUrl = url.Scheme.ToLowerInvariant() + "://" + url.Host.ToLowerInvariant() + (url.IsDefaultPort ? "" : ":" + url.Port) + url.AbsolutePath;
            var text = httpMethod.ToUpperInvariant() + "&" + Enc(normalizedUrl) + "&" + Enc(normalizedRequestParameters);
            using (var h = new HMACSHA1(Encoding.ASCII.GetBytes(Enc(consumerSecret) + "&" + Enc(tokenSecret))))
                return Convert.ToBase64String(h.ComputeHash(Encoding.ASCII.GetBytes(text)));
        }
    }
}
