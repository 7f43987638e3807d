/*
 * Wraps the two authorized request shapes used by the pages. A GET returns the parsed JSON or
 * throws on a failed status. A POST reports success or failure with the server's message and does
 * not throw on network errors.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;

namespace AlroNix.TimeClock;

public partial class MainWindow : Window
{
    // The JSON answer of a GET with the session token; a failed status throws HttpRequestException.
    private async Task<JsonDocument> AuthorizedJsonAsync(string url)
    {
        using HttpRequestMessage request = new(HttpMethod.Get, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", sessionToken);
        using HttpResponseMessage response = await http.SendAsync(request);
        string payload = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            // The exception message is the server's error sentence or, for example, "HTTP 404".
            // StatusCode carries the status for callers that branch on it. Network failures and
            // timeouts are not caught here, so they reach the caller.
            throw new HttpRequestException(ReadError(payload) ?? $"HTTP {(int)response.StatusCode}", null, response.StatusCode);
        }
        // The caller owns the returned JsonDocument and must dispose it. A success body that is
        // not JSON throws a JsonException.
        return JsonDocument.Parse(payload);
    }

    // A POST with the session token; message is the server's error sentence of a failure.
    private async Task<(bool success, string? message)> PostAsync(string url, JsonElement payload)
    {
        try
        {
            using HttpRequestMessage request = new(HttpMethod.Post, url) { Content = JsonContent.Create(payload) };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", sessionToken);
            using HttpResponseMessage response = await http.SendAsync(request);
            // On failure, message is null when the body holds no "error" field, so callers need
            // their own fallback text. A success body is never read.
            return response.IsSuccessStatusCode ? (true, null) : (false, ReadError(await response.Content.ReadAsStringAsync()));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // HttpClient reports a timeout as a TaskCanceledException, so timeouts also end up
            // here.
            return (false, "Could not reach the company server.");
        }
    }
}
