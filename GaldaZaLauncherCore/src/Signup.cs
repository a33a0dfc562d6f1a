using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace GaldaZa.Launcher.Core
{
    /// <summary>
    /// Account-creation logic: local validation of the signup inputs and a POST to the
    /// website's signup endpoint.
    /// </summary>
    public static class Signup
    {
        public sealed record Result(bool Ok, string Message);

        // Username: 3-16 letters or digits, no '@' (it must not look like an email address).
        private static readonly Regex UserRe = new Regex("^[A-Za-z0-9]{3,16}$");
        // Password: 6-16 printable ASCII (0x21-0x7E), no spaces or control chars. 16 max is the
        // WoW 3.3.5a client limit.
        private static readonly Regex PassRe = new Regex(@"^[\x21-\x7E]{6,16}$");

        /// <summary>Purely-local validation. Returns a reason string, or null when the inputs pass.</summary>
        public static string? Validate(string? username, string? password, string? confirm, string? invite)
        {
            // Null becomes empty and then fails the username pattern; surrounding spaces are
            // dropped before every check.
            username = (username ?? "").Trim();
            // Checked before the pattern so an email address gets this specific message rather
            // than the generic one.
            if (username.Contains('@'))
                return "Use a username, not an email address.";
            if (!UserRe.IsMatch(username))
                return "Username must be 3-16 letters or digits.";
            // Case-insensitive, so "RndBot1" is refused too.
            if (username.StartsWith("rndbot", StringComparison.OrdinalIgnoreCase))
                return "That name is reserved.";
            // The password is not trimmed, so a leading or trailing space fails here.
            if (!PassRe.IsMatch(password ?? ""))
                return "Password must be 6-16 characters with no spaces (WoW 3.3.5a allows 16 max).";
            // A null confirm never matches a valid password.
            if (password != confirm)
                return "Passwords do not match.";
            if (string.IsNullOrWhiteSpace(invite))
                return "The signup code is required. Get it from our Discord.";
            return null; // valid
        }

        /// <summary>
        /// Friendly, user-facing message for an HTTP failure code. Pure function — kept separate
        /// from the network call so it is unit-testable.
        /// </summary>
        public static string MessageFor(HttpStatusCode code, string? serverError) => (int)code switch
        {
            400 => "The account service rejected that request" +
                (string.IsNullOrWhiteSpace(serverError) ? ". Check your details and try again." : ": " + serverError),
            403 => "That signup code is not valid. Get the current code from our Discord.",
            409 => string.IsNullOrWhiteSpace(serverError) ? "That username is already taken." : serverError,
            429 => "Too many attempts. Wait a few minutes and try again.",
            _ => $"Request failed ({(int)code}). Try again later, or use the website.",
        };

        /// <summary>
        /// POSTs the signup to the website API. Validates locally first so common mistakes
        /// (bad username/password) get an instant, clear message without a network round-trip.
        /// </summary>
        public static async Task<Result> CreateAsync(HttpClient http, string url,
            string? username, string? password, string? confirm, string? invite,
            CancellationToken ct = default)
        {
            var reason = Validate(username, password, confirm, invite);
            // Invalid input returns without any network call.
            if (reason != null) return new Result(false, reason);

            try
            {
                // Username and invite are sent trimmed, matching what was validated; the password
                // is sent exactly as typed.
                using var res = await http.PostAsJsonAsync(url,
                    new { username = username!.Trim(), password, invite = invite!.Trim() }, ct);
                // A 2xx reply counts as success unless the body explicitly carries "ok": false.
                string? err = null; bool okFlag = true;
                try
                {
                    var body = await res.Content.ReadAsStringAsync(ct);
                    using var doc = JsonDocument.Parse(body);
                    var root = doc.RootElement;
                    if (root.ValueKind == JsonValueKind.Object)
                    {
                        if (root.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String) err = e.GetString();
                        // Only a JSON false clears the flag; 0, "false" or null leave it set.
                        if (root.TryGetProperty("ok", out var o) && o.ValueKind == JsonValueKind.False) okFlag = false;
                    }
                }
                catch { /* non-JSON body; rely on status code below */ }

                if (res.IsSuccessStatusCode && okFlag)
                    return new Result(true,
                        $"Account {username!.Trim()} created! In the WoW login box type your USERNAME (not an email), even though it says email.");

                // A 2xx reply with "ok": false uses the server's error text, or "Signup failed."
                // when there is none.
                var msg = !res.IsSuccessStatusCode
                    ? MessageFor(res.StatusCode, err)
                    : (err ?? "Signup failed.");
                return new Result(false, msg);
            }
            catch (Exception)
            {
                // Cancellation through ct also ends up here as a failed result, not an exception.
                return new Result(false, "Couldn't reach the account service. Check your connection, or create your account on the website.");
            }
        }
    }
}
