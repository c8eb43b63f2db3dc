using System;

namespace Braridex.IO.Helpers
{
    internal static class UriExtensions
    {
        /// <summary>
        /// A socket url from the server, either absolute or relative to the API address.
        /// </summary>
        public static Uri ResolveSocketUri(this string url, Uri api)
        {
            return new Uri(api, url);
        }

        /// <summary>
        /// http becomes ws and https becomes wss; other schemes are kept.
        /// </summary>
        public static Uri UseWebSocketScheme(this Uri uri)
        {
            if (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                return new Uri("ws" + uri.AbsoluteUri.Substring(4));
            return uri;
        }
    }
}
