/*
 * Removes query parameters by parsing the query into a NameValueCollection, whose key lookup
 * ignores case, then rebuilding the URI. e.g. dropping "a" from ?a=1&b=2 leaves ?b=2; keys that
 * are absent leave the query only re-encoded.
 */
namespace ObmeLia.Extensions;

using System;
using System.Collections.Generic;
using System.Web;

public static class UriExtensions 
{
    public static Uri DropQueryParameter(this Uri uri, string queryParameterKey)
    {
        return DropQueryParameters(uri, [queryParameterKey]);
    }
    public static Uri DropQueryParameters(
        this Uri uri,
        IEnumerable<string> queryParameterKeys)
    {
        var queryParams = HttpUtility.ParseQueryString(uri.Query);
        foreach (var key in queryParameterKeys)
        {
            queryParams.Remove(key);
        }
        return new UriBuilder(uri) { Query = queryParams.ToString() }.Uri;
    }
}
