/*
 * Writes four log-in cookies (token, first name, last name, e-mail) onto the current HTTP
 * response. Each value is URL-encoded and marked HttpOnly, and persistent cookies share an expiry
 * thirty days ahead while the others last for the browser session.
 */
using System;
using System.Web;

namespace Core.Helpers
{
    /// <summary>The cookies that the yearbook clients read after a log-in.</summary>
    public static class AppCookieManager
    {
        public static void SetAppCookies(string token, string firstName, string lastName, string email, bool persistent)
        {
            HttpResponse response = HttpContext.Current.Response;
            // Taken once so that all four cookies expire at the same moment.
            DateTime expires = DateTime.Now.AddDays(30);
            Set(response, "token", token, persistent, expires);
            Set(response, "firstName", firstName, persistent, expires);
            Set(response, "lastName", lastName, persistent, expires);
            Set(response, "email", email, persistent, expires);
        }

        private static void Set(HttpResponse response, string name, string value, bool persistent, DateTime expires)
        {
            // A null value becomes an empty cookie.
            var cookie = new HttpCookie(name, HttpUtility.UrlEncode(value ?? string.Empty)) { HttpOnly = true };
            if (persistent)
                cookie.Expires = expires;
            response.Cookies.Set(cookie);
        }
    }
}
