/*
 * Reads a desktop sign-in client id and secret from a local JSON file, then signs the user in,
 * trades the returned code for an access token and lists their liked videos. Read builds the
 * instance; Connect authorizes, posts to the token endpoint, queries the videos endpoint with the
 * bearer token and keeps only public, embeddable items as title and short-link pairs. Both
 * requests share one HttpClient.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LorviVex;

sealed class GoogleDesktop
{
    readonly string id;
    readonly string secret;
    GoogleDesktop(string id, string secret) { this.id = id; this.secret = secret; }
    internal static string ConfigPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Valraren", "youtube-desktop.json");
    internal static GoogleDesktop Read(string path) {
        // Files over 64 KiB are rejected before anything is parsed.
        if(new FileInfo(path).Length > 65536) throw new InvalidDataException();
        using var doc = JsonDocument.Parse(File.ReadAllBytes(path));
        var installed = doc.RootElement.GetProperty("installed");
        var id = installed.GetProperty("client_id").GetString();
        var secret = installed.GetProperty("client_secret").GetString();
        // The anchors make the whole id match, so a prefix with a trailing newline or extra text
        // fails, as does a blank secret.
        if(!Regex.IsMatch(id, @"\A[a-zA-Z0-9_-]+\.apps\.googleusercontent\.com\z") || string.IsNullOrWhiteSpace(secret))
            throw new InvalidDataException();
        return new GoogleDesktop(id, secret);
    }
    internal async Task<VideoChoice[]> Connect(System.Threading.CancellationToken cancel, Action<string>? launch = null, HttpMessageHandler? handler = null)
    {
        // The returned tuple supplies the code, the verifier and the redirect address used in the
        // token form.
        var grant = await Client.Authorize("YouTube", id, cancel, launch);
        // Without a supplied handler, redirects are not followed, so a 3xx reply fails the status
        // checks.
        using var http = new HttpClient(handler ?? new HttpClientHandler{AllowAutoRedirect=false}) {
            Timeout = TimeSpan.FromSeconds(25), MaxResponseContentBufferSize = 4000000 };
        using var form = new FormUrlEncodedContent(new Dictionary<string,string> {
            ["client_id"]=id, ["client_secret"]=secret, ["code"]=grant.Code,
            ["code_verifier"]=grant.Verifier, ["redirect_uri"]=grant.Callback, ["grant_type"]="authorization_code" });
        using(var response = await http.PostAsync("https://oauth2.googleapis.com/token", form, cancel)) {
            if(!response.IsSuccessStatusCode)
                throw new Exception("Google a refuzat autorizarea. Verifică fișierul OAuth Desktop și reîncearcă.");
            using var body = JsonDocument.Parse(await response.Content.ReadAsByteArrayAsync(cancel));
            using var request = new HttpRequestMessage(HttpMethod.Get,
                "https://www.googleapis.com/youtube/v3/videos?part=snippet,status&myRating=like&maxResults=50");
            // If the token reply has no access_token, GetProperty throws before any API call.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", body.RootElement.GetProperty("access_token").GetString());
            using var apiResponse = await http.SendAsync(request, cancel);
            if(!apiResponse.IsSuccessStatusCode)
                throw new Exception("Nu am putut citi clipurile apreciate. Verifică YouTube Data API v3 și permisiunea de citire.");
            using var data = JsonDocument.Parse(await apiResponse.Content.ReadAsByteArrayAsync(cancel));
            var list = new List<VideoChoice>();
            foreach(var video in data.RootElement.GetProperty("items").EnumerateArray()) {
                var status = video.GetProperty("status");
                // Private, unlisted or non-embeddable videos are skipped.
                if(status.GetProperty("privacyStatus").GetString() != "public" ||
                   !status.GetProperty("embeddable").GetBoolean()) continue;
                string clip = video.GetProperty("id").GetString();
                // Ids are vetted with a "yt:" prefix; a null title becomes "YouTube".
                if(ClipLink.Valid("yt:"+clip)) list.Add(new VideoChoice(
                    video.GetProperty("snippet").GetProperty("title").GetString() ?? "YouTube",
                    "https://youtu.be/"+clip));
            }
            return list.ToArray();
        }
    }
}
