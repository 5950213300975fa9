/*
 * Finds the Steam accounts known to this machine and returns them sorted. DiscoverAsync runs the
 * blocking registry and file scan on a thread-pool thread. It then fills in missing avatars from
 * the Steam community mini-profile endpoint. Accounts are merged in a dictionary keyed by
 * SteamID64 from three sources in order: loginusers.vdf, which supplies the persona name and
 * most-recent flag, then numeric userdata folder names, then the registry's active user. An entry
 * from an earlier source is kept over a later one. A 32-bit account ID becomes a SteamID64 by
 * adding SteamId64Base.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using ZalreMex.Check.Models;

namespace ZalreMex.Check.Services;

public sealed class SteamDiscoveryService
{
    /// <summary>
    /// This offset is added to an account ID to form a SteamID64 and subtracted to recover the
    /// account ID. For example, account ID 1 becomes 76561197960265729.
    /// </summary>
    private const ulong SteamId64Base = 76_561_197_960_265_728UL;
    /// <summary>
    /// One static client serves every instance and every avatar request, so HTTP connections are
    /// reused rather than opened per call.
    /// </summary>
    private static readonly HttpClient SteamCommunityClient = CreateSteamCommunityClient();
    /// <summary>
    /// Matches a quoted 17-digit ID beginning 7656 followed by its brace block. Singleline lets the
    /// lazy body span lines up to the first newline followed by optional whitespace and a closing
    /// brace.
    /// </summary>
    private static readonly Regex AccountBlockRegex = new(
        @"""(?<id>7656\d{13})""\s*\{(?<body>.*?)\n\s*\}",
        RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.CultureInvariant);

    private static readonly Regex PersonaRegex = new(
        @"""PersonaName""\s*""(?<value>[^""]*)""",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly Regex MostRecentRegex = new(
        @"""MostRecent""\s*""1""",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public async Task<IReadOnlyList<SteamAccount>> DiscoverAsync(CancellationToken cancellationToken)
    {
        // The token is passed both to Task.Run, which cancels before the scan starts, and into
        // Discover, which checks it between steps.
        var accounts = await Task.Run(() => Discover(cancellationToken), cancellationToken);
        return await EnrichMissingAvatarsAsync(accounts, cancellationToken);
    }

    public string? FindSteamPath()
    {
        // Tries the per-user SteamPath first, then the 32-bit and native machine InstallPath
        // values. Forward slashes from the registry become platform separators. The first path
        // that exists as a directory wins, otherwise the result is null.
        return new[]
            {
                ReadRegistryString(Registry.CurrentUser, @"Software\Valve\Steam", "SteamPath"),
                ReadRegistryString(
                    Registry.LocalMachine,
                    @"SOFTWARE\WOW6432Node\Valve\Steam",
                    "InstallPath"),
                ReadRegistryString(Registry.LocalMachine, @"SOFTWARE\Valve\Steam", "InstallPath")
            }
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(path => Path.GetFullPath(path!.Replace('/', Path.DirectorySeparatorChar)))
            .FirstOrDefault(Directory.Exists);
    }

    private IReadOnlyList<SteamAccount> Discover(CancellationToken cancellationToken)
    {
        // The active user is read first so that each entry's IsActive can be set when the entry is
        // created.
        var activeSteamId = ReadActiveSteamId();
        var accounts = new Dictionary<string, SteamAccount>(StringComparer.Ordinal);
        var steamPath = FindSteamPath();

        if (steamPath is not null)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var loginUsers = Path.Combine(steamPath, "config", "loginusers.vdf");
            if (File.Exists(loginUsers))
            {
                try
                {
                    var text = File.ReadAllText(loginUsers);
                    // Assignment through the indexer means a repeated ID later in the file
                    // replaces the earlier block's entry.
                    foreach (Match account in AccountBlockRegex.Matches(text))
                    {
                        var steamId = account.Groups["id"].Value;
                        var body = account.Groups["body"].Value;
                        // When no PersonaName is found, Value is an empty string, and the account
                        // below stores null instead.
                        var persona = PersonaRegex.Match(body).Groups["value"].Value;
                        var mostRecent = MostRecentRegex.IsMatch(body);
                        accounts[steamId] = new SteamAccount(
                            steamId,
                            string.IsNullOrWhiteSpace(persona) ? null : persona,
                            steamId == activeSteamId,
                            mostRecent,
                            FindLocalAvatarUri(steamPath, steamId));
                    }
                }
                catch (IOException exception)
                {
                    // Only IOException is logged and swallowed here, and the userdata scan below
                    // still runs.
                    FileLog.Error("Steam.loginusers", exception);
                }
            }

            var userData = Path.Combine(steamPath, "userdata");
            if (Directory.Exists(userData))
            {
                foreach (var directory in Directory.EnumerateDirectories(userData))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Folder names that do not parse as uint are skipped. A folder named "123"
                    // becomes 76561197960265851.
                    if (uint.TryParse(Path.GetFileName(directory), out var accountId))
                    {
                        var steamId = (SteamId64Base + accountId).ToString();
                        // Entries already read from loginusers.vdf are not overwritten, because
                        // they carry the persona name and the most-recent flag.
                        if (!accounts.ContainsKey(steamId))
                        {
                            accounts[steamId] = new SteamAccount(
                                steamId,
                                null,
                                steamId == activeSteamId,
                                false,
                                FindLocalAvatarUri(steamPath, steamId));
                        }
                    }
                }
            }
        }

        // An active user seen in neither source is still listed and marked both active and most
        // recent. The avatar lookup runs only when a Steam path is known.
        if (activeSteamId is not null && !accounts.ContainsKey(activeSteamId))
        {
            accounts[activeSteamId] = new SteamAccount(
                activeSteamId,
                null,
                true,
                true,
                steamPath is null ? null : FindLocalAvatarUri(steamPath, activeSteamId));
        }

        // Sort order is the active account first, then the most recent, then display name compared
        // case-insensitively in the current culture.
        return accounts.Values
            .OrderByDescending(account => account.IsActive)
            .ThenByDescending(account => account.IsMostRecent)
            .ThenBy(account => account.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Looks in config/avatarcache for &lt;steamId&gt;.png, then .jpg, then .jpeg. It returns the
    /// file URI of the first match, or null.
    /// </summary>
    private static string? FindLocalAvatarUri(string steamPath, string steamId)
    {
        var avatarDirectory = Path.Combine(steamPath, "config", "avatarcache");
        foreach (var extension in new[] { ".png", ".jpg", ".jpeg" })
        {
            var candidate = Path.Combine(avatarDirectory, steamId + extension);
            if (File.Exists(candidate))
            {
                return new Uri(candidate, UriKind.Absolute).AbsoluteUri;
            }
        }

        return null;
    }

    private static async Task<IReadOnlyList<SteamAccount>> EnrichMissingAvatarsAsync(
        IReadOnlyList<SteamAccount> accounts,
        CancellationToken cancellationToken)
    {
        // All is true for an empty list too, so a fully populated or empty list is returned
        // unchanged without any HTTP call.
        if (accounts.All(account => !string.IsNullOrWhiteSpace(account.AvatarUrl)))
        {
            return accounts;
        }

        // Caps concurrent mini-profile requests at four. Disposal waits until WhenAll has
        // finished, because the result is awaited inside this scope.
        using var concurrency = new SemaphoreSlim(4);
        return await Task.WhenAll(accounts.Select(async account =>
        {
            if (!string.IsNullOrWhiteSpace(account.AvatarUrl))
            {
                return account;
            }

            // IDs that are non-numeric or not above the base would give no positive account ID, so
            // they are left as they are.
            if (!ulong.TryParse(account.SteamId, out var steamId) || steamId <= SteamId64Base)
            {
                return account;
            }

            // The wait sits before the try, so finally releases only a slot that was actually
            // acquired. A cancelled wait releases nothing.
            await concurrency.WaitAsync(cancellationToken);
            try
            {
                var accountId = steamId - SteamId64Base;
                var profile = await SteamCommunityClient.GetFromJsonAsync<SteamMiniProfile>(
                    $"miniprofile/{accountId}/json",
                    cancellationToken);
                // If the URL is rejected, the account is returned untouched, and a returned
                // persona name is discarded as well.
                var avatarUrl = NormalizeSteamAvatarUrl(profile?.AvatarUrl);
                if (avatarUrl is null)
                {
                    return account;
                }

                // The with-expression copies the account. The profile's trimmed persona name is
                // used only when the local one is blank.
                return account with
                {
                    AvatarUrl = avatarUrl,
                    PersonaName = string.IsNullOrWhiteSpace(account.PersonaName)
                        ? profile?.PersonaName?.Trim()
                        : account.PersonaName
                };
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // An HttpClient timeout surfaces as OperationCanceledException while the caller's
                // token is not cancelled. The filter treats that case as a failed lookup, and
                // genuine caller cancellation still propagates.
                return account;
            }
            catch (HttpRequestException exception)
            {
                // GetFromJsonAsync raises this for non-success status codes as well as network
                // errors. Either way the account is kept without an avatar.
                FileLog.Info("Steam.Avatar", $"Не удалось получить аватар {account.SteamId}: {exception.Message}");
                return account;
            }
            catch (System.Text.Json.JsonException exception)
            {
                FileLog.Info("Steam.Avatar", $"Steam вернул некорректный профиль {account.SteamId}: {exception.Message}");
                return account;
            }
            finally
            {
                concurrency.Release();
            }
        }));
    }

    private sealed class SteamMiniProfile
    {
        /// <summary>
        /// These attributes map the endpoint's snake_case JSON names onto the properties.
        /// </summary>
        [JsonPropertyName("avatar_url")]
        public string? AvatarUrl { get; init; }

        [JsonPropertyName("persona_name")]
        public string? PersonaName { get; init; }
    }

    private static string? NormalizeSteamAvatarUrl(string? value)
    {
        // Accepts only absolute https URLs on steamstatic.com or one of its subdomains. The
        // leading dot in the suffix check rejects hosts such as "xsteamstatic.com".
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
            !uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
            (!uri.Host.Equals("steamstatic.com", StringComparison.OrdinalIgnoreCase) &&
             !uri.Host.EndsWith(".steamstatic.com", StringComparison.OrdinalIgnoreCase)))
        {
            return null;
        }

        return uri.AbsoluteUri;
    }

    private static HttpClient CreateSteamCommunityClient()
    {
        // Each avatar request is bounded at seven seconds.
        var client = new HttpClient
        {
            BaseAddress = new Uri("https://steamcommunity.com/", UriKind.Absolute),
            Timeout = TimeSpan.FromSeconds(7)
        };
        // The User-Agent carries the assembly version cut to three parts, for example 1.2.3, or
        // "unknown" when the version is missing.
        var version = System.Reflection.Assembly.GetExecutingAssembly()
            .GetName()
            .Version?
            .ToString(3) ?? "unknown";
        client.DefaultRequestHeaders.UserAgent.ParseAdd($"PriraVik/{version}");
        client.DefaultRequestHeaders.Accept.ParseAdd("application/json");
        return client;
    }

    private static string? ReadActiveSteamId()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam\ActiveProcess");
            var value = key?.GetValue("ActiveUser");
            // The registry value is normalised to a positive 32-bit account ID. It accepts a
            // positive int, uint or in-range long, or a numeric string. Anything else, including 0
            // or negative numbers, yields 0, meaning no active user.
            var accountId = value switch
            {
                int int32 when int32 > 0 => (uint)int32,
                uint uint32 when uint32 > 0 => uint32,
                long int64 when int64 > 0 && int64 <= uint.MaxValue => (uint)int64,
                string text when uint.TryParse(text, out var parsed) => parsed,
                _ => 0U
            };

            return accountId == 0 ? null : (SteamId64Base + accountId).ToString();
        }
        catch
        {
            // Any failure while reading the registry is treated as no active user.
            return null;
        }
    }

    /// <summary>
    /// Returns null when the key or value is missing or when the read throws.
    /// </summary>
    internal static string? ReadRegistryString(RegistryKey root, string path, string name)
    {
        try
        {
            using var key = root.OpenSubKey(path);
            return key?.GetValue(name)?.ToString();
        }
        catch
        {
            return null;
        }
    }
}
