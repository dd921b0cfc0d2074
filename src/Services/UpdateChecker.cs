/*
 * Fetches the version manifest from the API base URL and compares its "version" string with
 * AppVersion. Any network, timeout, parse or missing-property failure becomes an Error result
 * carrying the exception message.
 */
using System.Net.Http;
using System.Text.Json;

namespace TorroLio.Services;

/// <summary>Native update check against the same manifest the web pill uses.</summary>
public static class UpdateChecker
{
    /// <summary>Current build.</summary>
    public const string AppVersion = "0.11.0";

    public static async Task<UpdateResult> CheckAsync()
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            var json = await http.GetStringAsync($"{TorroLio.Api.ApiClient.BaseUrl}/desktop/latest.json");
            using var doc = JsonDocument.Parse(json);
            var remote = doc.RootElement.GetProperty("version").GetString();

            // Plain string inequality decides: a remote "0.12.0" gives UpdateAvailable, while a
            // blank value counts as up to date.
            return !string.IsNullOrWhiteSpace(remote) && remote != AppVersion
                ? new UpdateResult(UpdateStatus.UpdateAvailable, remote, null)
                : new UpdateResult(UpdateStatus.UpToDate, AppVersion, null);
        }
        catch (Exception ex)
        {
            return new UpdateResult(UpdateStatus.Error, null, ex.Message);
        }
    }
}
