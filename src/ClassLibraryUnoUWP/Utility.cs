/*
 * Helpers for the UWP client. It logs through PCLUtility.AddLog, either as raw text or as one JSON
 * line per entry. It builds a Digest Authorization header for HTTP or RTSP from a server
 * challenge, and retries calls whose exceptions match known messages or types. It also reads and
 * writes app LocalSettings and shows a dialog on the UI thread. The retry helpers log their final
 * failure through the JSON exception logger.
 */
using ClassLibraryUno;
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.UI.Core;
using Windows.UI.Popups;

namespace ClassLibraryUnoUWP
{
    public static class Utility
    {
        /// <summary>Writes the message as one JSON line to the log.</summary>
        public static void LogMessageJsonAsync(string sMessage, string sSource = "")
        {
            // The anonymous object's property names become the JSON keys time, source and message,
            // and DateTime.Now gives local time.
            PCLUtility.AddLog(JsonSerializer.Serialize(new { time = DateTime.Now, source = sSource, message = sMessage }));
        }

        public static void LogMessageJsonExAsynch(string sMessage, Exception ex)
        {
            // A null exception is allowed and serializes as "exception":null, while a real one
            // keeps its type, message and stack trace in one string.
            PCLUtility.AddLog(JsonSerializer.Serialize(new { time = DateTime.Now, message = sMessage, exception = ex?.ToString() }));
        }

        public static void WriteLine(string sMessage)
        {
            PCLUtility.AddLog(sMessage);
        }

        /// <summary>The whole "Authorization: Digest ..." line (RFC 2617, MD5, qop=auth when the camera offers it).</summary>
        public static string DigestAuthHeader(string sUserName, string sPassword, DigestAuthenticationHeader digestAuthenticationHeader, uint nc, Uri uri, string sMethod, string sCNonce = null)
        {
            // HTTP requests name the path; RTSP requests the whole URL.
            string sUri = sMethod == "GET" || sMethod == "POST" ? uri.PathAndQuery : uri.OriginalString;
            // HA1 hashes user:realm:password and HA2 hashes method:uri, and the response combines
            // them with the nonce, so the password itself never appears in the header.
            string sHA1 = MD5Hex(sUserName + ":" + digestAuthenticationHeader.realm + ":" + sPassword);
            string sHA2 = MD5Hex(sMethod + ":" + sUri);
            string sHeader = "Authorization: Digest username=\"" + sUserName + "\", realm=\"" + digestAuthenticationHeader.realm +
                "\", nonce=\"" + digestAuthenticationHeader.nonce + "\", uri=\"" + sUri + "\"";
            string sResponse;
            // qop may be a list such as "auth,auth-int": each token is trimmed and only an exact
            // "auth" counts, and a missing qop yields null, which "== true" turns into false.
            if (digestAuthenticationHeader.qop?.Split(',').Any(s => s.Trim() == "auth") == true)
            {
                // A cnonce passed in by the caller is kept, which makes the header reproducible;
                // otherwise the code takes 16 hex digits from a new GUID.
                sCNonce = sCNonce ?? Guid.NewGuid().ToString("N").Substring(0, 16);
                // Eight lowercase hex digits, e.g. 1 gives "00000001" and 26 gives "0000001a"; the
                // caller owns and advances the counter.
                string sNC = nc.ToString("x8");
                sResponse = MD5Hex(sHA1 + ":" + digestAuthenticationHeader.nonce + ":" + sNC + ":" + sCNonce + ":auth:" + sHA2);
                sHeader += ", qop=auth, nc=" + sNC + ", cnonce=\"" + sCNonce + "\"";
            }
            else
            {
                // Without qop only HA1, the nonce and HA2 are hashed, and no nc or cnonce is sent.
                sResponse = MD5Hex(sHA1 + ":" + digestAuthenticationHeader.nonce + ":" + sHA2);
            }
            sHeader += ", response=\"" + sResponse + "\"";
            if (digestAuthenticationHeader.opaque != null)
            {
                sHeader += ", opaque=\"" + digestAuthenticationHeader.opaque + "\"";
            }
            return sHeader;
        }

        static string MD5Hex(string s)
        {
            // The 32 uppercase digits from Convert.ToHexString are lowered because the digest
            // response uses lowercase hex.
            return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(s))).ToLowerInvariant();
        }

        static bool IsKnown(Exception ex, string[] asKnownMessages, Type[] atKnownTypes)
        {
            // An exception is known if its message contains any listed text or it is an instance
            // of any listed type, subclasses included; a null array matches nothing.
            return asKnownMessages?.Any(s => ex.Message.Contains(s)) == true || atKnownTypes?.Any(t => t.IsInstanceOfType(ex)) == true;
        }

        /// <summary>Runs the function, again after a known failure; logs the rest and returns default.</summary>
        public static async Task<T> RepeatTryAsync<T>(Func<T> func, string sDescription, string[] asKnownMessages, Type[] atKnownTypes, int iTries = 3, int iDelayMS = 100)
        {
            // i counts attempts from 1: with iTries 3, known failures on tries 1 and 2 each wait
            // iDelayMS, and a third failure is logged as "after 3 tries". An unknown exception
            // ends on the first try, and an iTries of 0 still allows one try.
            for (int i = 1; ; i++)
            {
                try
                {
                    return func();
                }
                catch (Exception ex)
                {
                    if (!IsKnown(ex, asKnownMessages, atKnownTypes) || i >= iTries)
                    {
                        LogMessageJsonExAsynch("Exception from " + sDescription + " after " + i + " tries:", ex);
                        // The caller cannot tell this default from a func that itself returned
                        // default.
                        return default;
                    }
                }
                await Task.Delay(iDelayMS);
            }
        }

        /// <summary>Runs the action, again after a known failure; false when it failed (actionOnFailure is then called).</summary>
        public static async Task<bool> RepeatTryActionAsync(Func<Task> action, string sDescription, string[] asKnownMessages, Type[] atKnownTypes,
            Action actionOnFailure = null, int iTries = 3, int iDelayMS = 100, string sCaller = null)
        {
            for (int i = 1; ; i++)
            {
                try
                {
                    // Awaiting here lets faults raised after the action's first await reach the
                    // catch and the retry.
                    await action();
                    return true;
                }
                catch (Exception ex)
                {
                    if (!IsKnown(ex, asKnownMessages, atKnownTypes) || i >= iTries)
                    {
                        LogMessageJsonExAsynch("Exception from " + sDescription + " after " + i + " tries. Caller: " + sCaller, ex);
                        actionOnFailure?.Invoke();
                        return false;
                    }
                }
                await Task.Delay(iDelayMS);
            }
        }

        public static T GetOrSetDefaultSettingValue<T>(string sKey, T defaultValue)
        {
            var values = ApplicationData.Current.LocalSettings.Values;
            // A stored value of another type counts as missing and is overwritten, so the default
            // is also persisted on first read.
            if (values.TryGetValue(sKey, out object oValue) && oValue is T)
            {
                return (T)oValue;
            }
            values[sKey] = defaultValue;
            return defaultValue;
        }

        public static void SetSettingValue<T>(string sKey, T value)
        {
            ApplicationData.Current.LocalSettings.Values[sKey] = value;
        }

        /// <summary>Shows a message dialog on the UI thread.</summary>
        public static async void ShowMessageAsync(CoreDispatcher coreDispatcher, string sMessage, int iDelayMS, bool bLog)
        {
            // The caller cannot await or observe an async void method, so failures are caught
            // here; the outer catch covers the delay and the dispatch.
            try
            {
                if (bLog)
                {
                    PCLUtility.AddLog("Message: " + sMessage);
                }
                // The log line is written at once, and the dialog follows no earlier than iDelayMS
                // later.
                await Task.Delay(iDelayMS);
                await coreDispatcher.RunAsync(CoreDispatcherPriority.Normal, async () =>
                {
                    try
                    {
                        await new MessageDialog(sMessage).ShowAsync();
                    }
                    catch (Exception ex)
                    {
                        // The handler is not awaited by RunAsync: its failure is caught here, not below.
                        LogMessageJsonExAsynch("Exception from ShowMessageAsync():", ex);
                    }
                });
            }
            catch (Exception ex)
            {
                LogMessageJsonExAsynch("Exception from ShowMessageAsync():", ex);
            }
        }
    }
}
