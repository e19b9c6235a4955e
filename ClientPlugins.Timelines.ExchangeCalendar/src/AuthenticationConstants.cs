/*
 * Holds fixed sign-in settings: the client identifier, the localhost reply address and the Graph
 * scopes requested for reading calendars.
 */
using Finkit.ManicTime.Shared.Logging;
using Microsoft.Identity.Client;
using System.Security.Cryptography;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public static class AuthenticationConstants
    {
        public const string ClientId = "YOUR_CLIENT_ID";
        public const string ReplyUri = "http://localhost";

        public static string[] GraphScopes = { "User.Read", "Calendars.Read", "Calendars.Read.Shared" };
    }
}
