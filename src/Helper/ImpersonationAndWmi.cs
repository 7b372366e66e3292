using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using CytaTro.Server.DraroTec;

/// <summary>
/// Checks a user name and password by attempting an interactive logon through advapi32.
/// </summary>
internal class CredentialValidator
{
    private const int LogonInteractive = 2;
    private const int ProviderDefault = 0;
    [DllImport("advapi32.dll", EntryPoint = "LogonUser", SetLastError = true)]
    static extern bool LogonUser(string username, string domain, string password, int logonType, int logonProvider, out IntPtr token);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool CloseHandle(IntPtr handle);
    public bool ValidateCredentials(string username, string domain, string password)
    {
        bool isValid;
        IntPtr token = default(IntPtr);
        try
        {
            isValid = LogonUser(username, domain, password, CredentialValidator.LogonInteractive, CredentialValidator.ProviderDefault, out token);
            return isValid;
        }
        catch
        {
            // Any exception is reported the same as bad credentials, so callers cannot tell a
            // failed logon from a failed call.
            return false;
        }
        finally
        {
            // The token is only needed to prove the logon, so it is closed again.
            if (token != IntPtr.Zero)
            {
                CloseHandle(token);
            }
        }
    }
}

internal static class UserNameParser
{
    /// <summary>
    /// Returns the account split into user and domain. The principal flag is set when the first
    /// marker string is present, and that form is returned whole with no domain.
    /// </summary>
    public static (string userName, string domain, bool isPrincipalName) Split(string userName)
    {
        if (userName == null)
        {
            // Null input throws, but an empty string falls through and comes back unchanged with
            // no domain.
            throw new ArgumentNullException(ynbii.uxnpn(37839));
        }

        if (userName.Contains(ynbii.uxnpn(37559)))
        {
            return (userName, null, true);
        }

        if (userName.Contains(ynbii.uxnpn(37528)))
        {
            // Only the first two segments are used. For "A\B\C" the result is user "B", domain
            // "A", and "C" is dropped.
            string[] parts = userName.Split(new char[] { '\\' });
            string domain = parts[0];
            return (parts[1], domain, false);
        }

        return (userName, null, false);
    }
}

#nullable disable
namespace DraroTec.ManagementEndpoint.Module.Helper
{
    /// <summary>
    /// Executes code under a specific user's credentials using
    /// Win32 API impersonation (LogonUser + WindowsIdentity)
    /// </summary>
    public class Impersonation
    {
        #region Public Methods

        /// <summary>
        /// Executes an arbitrary block of code under the supplied User credentials.
        /// </summary>
        /// <param name="block">Block of code to execute.</param>
        /// <param name="username">
        /// Username for which to impersonate.
        /// Domain\User or User@Domain format may be used.
        /// </param>
        /// <param name="domain">Target server or domain.</param>
        /// <param name="password">Password for the specified user.</param>
        /// <exception cref="PlatformNotSupportedException">
        /// Thrown if the current platform is not Windows.
        /// </exception>
        /// <exception cref="ArgumentException">
        /// Thrown if username or password is NULL or an empty string.
        /// </exception>
        public void ExecuteAs(
            System.Action block,
            string username,
            string domain,
            string password)
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                throw new PlatformNotSupportedException();
            }

            if (string.IsNullOrEmpty(username))
            {
                throw new ArgumentException(ynbii.uxnpn(37418), ynbii.uxnpn(37239));
            }

            if (string.IsNullOrEmpty(password))
            {
                throw new ArgumentException(ynbii.uxnpn(37246), ynbii.uxnpn(37185));
            }

            SafeAccessTokenHandle safeAccessTokenHandle = default(SafeAccessTokenHandle);

            // LogonType.NewCredentials yields a token whose supplied credentials are used only for
            // outbound network access; local access keeps the caller's own identity, so a wrong
            // password may not fail here.
            if (!NativeMethods.LogonUser(username, (string.IsNullOrEmpty(domain) == true ? null : domain), password, NativeMethods.LogonType.NewCredentials, NativeMethods.LogonProvider.WinNT50, out safeAccessTokenHandle))
            {
                if (string.IsNullOrEmpty(domain) == true)
                {
                    // Retried only when no domain was given. The fallback passes a fixed domain
                    // value instead of null; an explicit domain that fails is never retried.
                    if (!NativeMethods.LogonUser(username, ynbii.uxnpn(37017), password, NativeMethods.LogonType.NewCredentials, NativeMethods.LogonProvider.WinNT50, out safeAccessTokenHandle))
                    {
                        throw new Win32Exception();
                    }
                }
                else
                {
                    throw new Win32Exception();
                }
            }

            // The block runs synchronously under the token, and the caller's identity is restored
            // when it returns or throws; the token is then closed.
            using (safeAccessTokenHandle)
            {
                WindowsIdentity.RunImpersonated(safeAccessTokenHandle, block);
            }
        }
        #endregion Public Methods
    }
    /// <summary>
    /// Script class for the Windows Management Instrumentation endpoint.
    /// </summary>
    public class ManagementObjectFactory
    {
        /// <summary>
        /// Computed once on first use and shared across all threads. A failed lookup is cached as
        /// null for the life of the process.
        /// </summary>
        static readonly Lazy<string> currentIdentityName = new Lazy<string>(GetCurrentIdentityName, LazyThreadSafetyMode.ExecutionAndPublication);
        static string packetPrivacySettingName = ynbii.uxnpn(38860);
        static string impersonationSettingName = ynbii.uxnpn(38198);
        static string enablePrivilegesSettingName = ynbii.uxnpn(39791);

        /// <summary>
        /// Creates a ManagementObjectSearcher object.
        /// </summary>
        /// <param name="req">A DraroTecRequest object containing connection information.</param>
        /// <param name="query">ObjectQuery in string format.</param>
        /// <param name="domain">Target domain / server.</param>
        public static ManagementObjectSearcher CreateSearcher(DraroTecRequest req, string query, string domain)
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                throw new PlatformNotSupportedException();
            }

            ManagementScope scope = CreateScope(req, domain);

            ObjectQuery objectQuery = new ObjectQuery(query);

            ManagementObjectSearcher objectSearcher = ManagementObjectSearcherCache.GetSearcher(req, domain, scope, objectQuery);

            return objectSearcher;
        }

        /// <summary>
        /// Creates a ManagementObject object.
        /// </summary>
        /// <param name="req">A DraroTecRequest object containing connection information.</param>
        /// <param name="managementPath">The path of the object in string format.</param>
        /// <param name="domain">Target domain / server.</param>
        public static ManagementObject CreateObject(DraroTecRequest req, string managementPath, string domain)
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                throw new PlatformNotSupportedException();
            }

            ManagementScope scope = CreateScope(req, domain);
            scope.Connect();

            ManagementPath mgPath = new ManagementPath(managementPath);
            ManagementObject mgObject = new ManagementObject(scope, mgPath, new ObjectGetOptions());

            return mgObject;
        }

        /// <summary>
        /// Create a WMI namespace connection.
        /// </summary>
        public static ManagementScope CreateScope(DraroTecRequest req, string domain)
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                throw new PlatformNotSupportedException();
            }

            bool isLocalMachine = false;
            string targetDomains = "";

            List<string> localhostDomains = new List<string>();
            if (req.Arguments.ContainsKey(ynbii.uxnpn(37454)))
            {
                targetDomains = req.Arguments[ynbii.uxnpn(37454)] ?? "";
            }

            if (!string.IsNullOrEmpty(targetDomains))
            {
                // Anything before the first '<' is cut off so that only the serialized list is
                // deserialized. A '<' at index 0 needs no trimming, which is why the test is ">
                // 0".
                int indexOfMarker = targetDomains.IndexOf('<');
                if (indexOfMarker > 0)
                {
                    targetDomains = targetDomains.Substring(indexOfMarker, targetDomains.Length - indexOfMarker);
                }

                // When the parameter is absent or empty the list stays empty, so no computer is
                // treated as local.
                localhostDomains = SharedUtils.Deserialize<List<string>>(targetDomains);
            }

            // Check if this is actually local.
            isLocalMachine = localhostDomains.Contains(req.ServerName);

            // A local target has its name replaced by a fixed value. This changes req.ServerName
            // for the caller and for the cache key built later from the same request.
            req.ServerName = isLocalMachine ? ynbii.uxnpn(37192) : req.ServerName;

            // The domain argument is a format template, and the computer name fills placeholder
            // {0}.
            string connectionString = string.Format(domain, req.ServerName);
            // req.UserName must not be null here, since the split throws on null.
            var (userName, userDomain, isPrincipalName) = UserNameParser.Split(req.UserName);

            // A local WMI connection cannot carry explicit credentials, so local credentials are
            // checked up front with a logon instead.
            if (req.Credential != null && isLocalMachine)
            {
                CredentialValidator validator = new CredentialValidator();
                bool isUserValid = validator.ValidateCredentials(userName, userDomain, req.Password);
                if (!isUserValid)
                {
                    throw new Exception(string.Concat(ynbii.uxnpn(37328), req.UserName, ynbii.uxnpn(36897)));
                }
            }

            // Connect to namespace & path
            ManagementScope serviceManagement = new ManagementScope(connectionString);

            // Credentials are attached only for remote targets. Only the empty string is tested,
            // so a null username or password still gets through, and local targets always connect
            // as the process identity.
            if (req.UserName != string.Empty && req.Password != string.Empty && !isLocalMachine)
            {
                // Set username of the connection.
                serviceManagement.Options.Username = userName;

                // Set password of the connection.
                serviceManagement.Options.Password = req.Password;

                // Set connection timeout to get authentication errors in a timely fashion
                serviceManagement.Options.Timeout = new System.TimeSpan(0, 0, 20);

                // Each of these three options is on unless its app setting parses as false. A
                // missing or misspelled value enables it.
                serviceManagement.Options.EnablePrivileges = IsSettingEnabled(enablePrivilegesSettingName);
                if (IsSettingEnabled(packetPrivacySettingName))
                {
                    serviceManagement.Options.Authentication = AuthenticationLevel.PacketPrivacy;
                }
                if (IsSettingEnabled(impersonationSettingName))
                {
                    serviceManagement.Options.Impersonation = ImpersonationLevel.Impersonate;
                }

                if (isPrincipalName)
                {
                    // For a principal-name user the authority comes from the process's own
                    // identity, not from the account being used. If that name lookup failed, the
                    // identity value is null and Concat treats it as empty.
                    serviceManagement.Options.Authority = string.Concat(ynbii.uxnpn(37100), currentIdentityName.Value);
                }
                else if (!string.IsNullOrEmpty(userDomain))
                {
                    serviceManagement.Options.Authority = string.Concat(ynbii.uxnpn(37100), userDomain);
                }
            }

            return serviceManagement;
        }

        /// <summary>
        /// Gets the name of the current Windows identity.
        /// </summary>
        static string GetCurrentIdentityName()
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                throw new PlatformNotSupportedException();
            }

            try
            {
                return WindowsIdentity.GetCurrent().Name;
            }
            catch
            {
                return null;
            }
        }

        static bool IsSettingEnabled(string settingName)
        {
            if (bool.TryParse(ConfigurationManager.AppSettings[settingName], out bool isEnabled))
            {
                return isEnabled;
            }

            // Settings that are missing or unreadable are enabled
            return true;
        }
    }

    /// <summary>
    /// Caches ManagementObjectSearcher connections
    /// </summary>
    public static class ManagementObjectSearcherCache
    {
        static bool cacheEnabled;
        static int cleanupInterval;
        static Timer cleanupTimer;
        static object cacheLock;

        static Dictionary<string, ManagementObjectSearcherCacheItem> cache;
        /// <summary>
        /// The timer fires once after 60000 ms and is re-armed only at the end of each cleanup, so
        /// cleanup runs never overlap.
        /// </summary>
        static ManagementObjectSearcherCache()
        {
            cacheEnabled = true;
            cleanupInterval = 60000;
            cacheLock = new object();
            cache = new Dictionary<string, ManagementObjectSearcherCacheItem>();
            cleanupTimer = new Timer(RemoveExpiredItems, null, cleanupInterval, Timeout.Infinite);
        }

        /// <summary>
        /// Creates a ManagementObjectSearcher object.
        /// </summary>
        /// <param name="req">A DraroTecRequest object containing connection information.</param>
        /// <param name="query">ObjectQuery in string format.</param>
        /// <param name="managementScope">ManagementScope object through which managed object is accessed.</param>
        /// <param name="name">User friendly name to assist in pooling the ManagementObjectSearcher objects.</param>
        public static ManagementObjectSearcher GetSearcher(DraroTecRequest req, string name, ManagementScope managementScope, ObjectQuery query)
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                throw new PlatformNotSupportedException();
            }

            // The key combines the target, the account, its password and the query text, so the
            // same query under different credentials gets separate cache entries.
            string keyName = GetCacheKey(req, name, query);

            // Cache locking object
            lock (cacheLock)
            {
                // Check if we have a cache hit
                if (cacheEnabled && cache.ContainsKey(keyName))
                {
                    ManagementObjectSearcherCacheItem searcherCacheItem = cache[keyName];
                    // Refresh LastUsed
                    searcherCacheItem.LastUsed = DateTime.Now;

                    // The same searcher instance is handed to every caller with this key, with no
                    // per-caller copy.
                    return cache[keyName].Searcher;
                }
                else
                {
                    // Cache miss or disabled
                    ManagementObjectSearcher newFetch = new ManagementObjectSearcher(managementScope, query);
                    ManagementObjectSearcherCacheItem fetchCacheItem = new ManagementObjectSearcherCacheItem();
                    fetchCacheItem.Searcher = newFetch;
                    fetchCacheItem.LastUsed = DateTime.Now;

                    if (cacheEnabled)
                    {
                        cache[keyName] = fetchCacheItem;
                    }

                    return newFetch;
                }
            }
        }

        static void RemoveExpiredItems(object state)
        {
            // An item unused for more than one minute is evicted. Because the timer runs every 60
            // s, an item can linger up to about two minutes.
            TimeSpan maxLifetime = new TimeSpan(0, 1, 0);

            // Cache locking object
            lock (cacheLock)
            {
                List<string> timedOutKeys = new List<string>();
                // Expired keys are collected first and removed in a second pass, because removing
                // entries while enumerating the dictionary would throw.
                foreach (string key in cache.Keys)
                {
                    var lookup = cache[key];
                    if (lookup.LastUsed < DateTime.Now.Subtract(maxLifetime))
                    {
                        // Timed out
                        timedOutKeys.Add(key);
                    }
                }

                // Remove out of date cache items
                foreach (string key in timedOutKeys)
                {
                    // Evicted searchers are only dropped from the dictionary, not disposed.
                    cache.Remove(key);
                }
            }

            // Restart timer after the task completes.
            cleanupTimer.Change(cleanupInterval, Timeout.Infinite);
        }

        static string GetCacheKey(DraroTecRequest req, string name, ObjectQuery query)
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                throw new PlatformNotSupportedException();
            }

            string wmiDelimiter = ynbii.uxnpn(37870);
            string keyname = "";

            keyname = string.Concat(keyname, wmiDelimiter, string.Format(name, req.ServerName));

            if (req.UserName != string.Empty && req.Password != string.Empty)
            {
                string account = req.UserName;
                if (string.IsNullOrEmpty(Path.GetDirectoryName(account)))
                {
                    account = string.Concat(ynbii.uxnpn(37542), account);
                }
                string userName = Path.GetFileName(account);

                keyname = string.Concat(keyname, wmiDelimiter, userName);
                if (!string.IsNullOrEmpty(Path.GetDirectoryName(account)))
                {
                    keyname = string.Concat(keyname, wmiDelimiter, string.Format(ynbii.uxnpn(37510), Path.GetDirectoryName(account)));
                }
                keyname = string.Concat(keyname, wmiDelimiter, req.Password);
            }

            keyname = string.Concat(keyname, wmiDelimiter, query.QueryString);
            return keyname;
        }

    }

    /// <summary>
    /// Cached ManagementObjectSearcher item
    /// </summary>
    public class ManagementObjectSearcherCacheItem
    {
        /// <summary>
        /// Cached ManagementObjectSearcher
        /// </summary>
        public ManagementObjectSearcher Searcher { get; set; }

        /// <summary>
        /// Time the cached item was last used
        /// </summary>
        public DateTime LastUsed { get; set; }

    }

    /// <summary>
    /// WMI Helper Methods.
    /// </summary>
    public static class WmiHelper
    {
        /// <summary>
        /// Converts CIM_DATETIME format into a .NET DateTime object.
        /// </summary>
        /// <returns>.NET DateTime object</returns>
        public static DateTime ParseCIM_DATETIME(string dateTimeString)
        {
            // A null string passes this check and then throws NullReferenceException at the
            // Substring call.
            if (dateTimeString != null && dateTimeString.IndexOf('.') == -1)
            {
                throw new Exception(string.Concat(ynbii.uxnpn(37799), dateTimeString));
            }
            // This expects the fixed 25-character CIM layout: 21 characters of date and time, then
            // a 4-character UTC offset in minutes, which is taken off to give UTC. Strings shorter
            // than 25 characters throw.
            string dateTime = dateTimeString.Substring(0, 21);
            string utcOffset = dateTimeString.Substring(21, 4);
            DateTime convertedDatetime = DateTime.ParseExact(dateTime, ynbii.uxnpn(37249), null);
            convertedDatetime = DateTime.SpecifyKind(convertedDatetime.AddMinutes(-int.Parse(utcOffset)), DateTimeKind.Utc);

            return convertedDatetime;
        }

        public static DateTime ParseCIM_DateTime2(string dateTimeString)
        {
            // Unlike the method above, the library converter applies the UTC offset and returns a
            // local time.
            DateTime convertedDatetime = ManagementDateTimeConverter.ToDateTime(dateTimeString);
            return convertedDatetime;
        }
    }
    /// <summary>
    /// String extensions methods container class.
    /// </summary>
    public static class StringExtensionMethods
    {
        /// <summary>
        /// Splits a camel-cased string into consumable pieces
        /// </summary>
        public static string SplitCamelCase(this string input)
        {
            return Regex.Replace(input, ynbii.uxnpn(37474), ynbii.uxnpn(37557), RegexOptions.Compiled).Trim();
        }

        /// <summary>
        /// Strips off the domain/machine name from a string.
        /// </summary>
        public static string GetUserFromString(this string input)
        {
            if (input.Contains(ynbii.uxnpn(38231)))
            {
                // Only the segment directly after the first separator is returned. The second
                // branch keeps the text before its separator.
                return input.Split(ynbii.uxnpn(38231).ToCharArray())[1];
            }
            else if (input.Contains(ynbii.uxnpn(38229)))
            {
                return input.Split(ynbii.uxnpn(38229).ToCharArray())[0];
            }
            return input;
        }
    }
}
