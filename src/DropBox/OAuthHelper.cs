/*
 * Builds signed OAuth request URLs. OAuthBase makes a fresh nonce and timestamp and signs the URL
 * with HMAC-SHA1 using the consumer key and secret plus an optional user token. The normalized URL
 * and parameters are then joined with the URL-encoded signature into one query string. The short
 * overload signs as GET, and UserLogin holds a token and secret pair.
 */
using System;
using OAuth;

namespace DropBox
{
    public static class OAuthHelper
    {
        public static string GetRequestUri(Uri uri, string consumerKey, string consumerSecret, UserLogin token, string httpMethod)
        {
            var oAuth = new OAuthBase();
            string nonce = oAuth.GenerateNonce();
            string timeStamp = oAuth.GenerateTimeStamp();
            string normalizedUrl;
            string normalizedParameters;

            // Generate Signature
            var tk = token == null ? string.Empty : token.Token;
            // Without a token, an empty token and secret are signed, as when no user token has
            // been obtained yet.
            var ts = token == null ? string.Empty : token.Secret;

            string sig =
            oAuth.GenerateSignature(
            uri,
            consumerKey,
            consumerSecret,
            tk,
            ts,
            httpMethod, timeStamp, nonce,
            OAuthBase.SignatureTypes.HMACSHA1,
            out normalizedUrl,
            out normalizedParameters);

            // The signature is URL encoded because it can hold characters such as '+', '/' and '='
            // that would otherwise alter the query.
            string url = string.Format("{0}?{1}&oauth_signature={2}",
            normalizedUrl,
            normalizedParameters,
            System.Net.HttpUtility.UrlEncode(sig));

            return url;
        }

        public static string GetRequestUri(Uri uri, string consumerKey, string consumerSecret, UserLogin token = null)
        {
            return GetRequestUri(uri, consumerKey, consumerSecret, token, "GET");
        }
    }


    public class UserLogin
    {
        public string Token { get; set; }
        public string Secret { get; set; }
    }
}
