/*
 * Appends an escaped key=value pair with a leading '&', so the builder must already hold the '?'
 * part of the query.
 */
using System;
using System.Text;

namespace RenneVel.Web.Site.Wrapper.Services
{
    public static class AppWebServiceExtensions
    {
        public static StringBuilder AddToUrlQuery(this StringBuilder sb, string key, string value)
        {
            value = Uri.EscapeDataString(value);

            sb.Append("&" + key + "=" + value);

            return sb;
        }
    }
}
