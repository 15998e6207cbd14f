// Stand-in for the bundled chat server (Server/Server.exe): a small in-memory HTTP/JSON server
// that answers what src/Client.cs sends. Usage: Server [url] [dataFolder]; VALRAREN_URL,
// VALRAREN_DATA, VALRAREN_DEMO and VALRAREN_PASS_<id> (as App.StartPreview sets them) also work.
// /social/videos is a plain stand-in for YouTube and TikTok: it lists the clips in videos.txt in the data folder.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

// Loads the whole server state from state.json in the data folder, or starts empty when there is
// no folder or file, and with VALRAREN_DEMO set to 1 registers the two demo ids that have a
// password variable and makes them mutual friends. Most endpoints go through Guard, which turns
// the Bearer token into an id through Tokens, rejects unknown or suspended accounts, and then runs
// the handler under a lock on the one State object. Guard saves the state after the handler
// succeeds and turns an Oops into a 400 text reply. /auth and the two password-recovery endpoints
// take the same lock and save themselves. Save writes a .tmp file and then moves it over
// state.json.
string url = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("VALRAREN_URL") ?? "http://127.0.0.1:5191";
string data = args.Length > 1 ? args[1] : Environment.GetEnvironmentVariable("VALRAREN_DATA");
var st = State.Load(data);
if (Environment.GetEnvironmentVariable("VALRAREN_DEMO") == "1")
  lock (st)
  {
    string[] ids = ["mara_test", "alex_test"];
    foreach (var id in ids)
      if (Environment.GetEnvironmentVariable("VALRAREN_PASS_" + id) is { Length: > 0 } p) st.Register(id, p);
    if (st.Users.ContainsKey(ids[0]) && st.Users.ContainsKey(ids[1])) { st.Rel(ids[0], ids[1]).State = "ok"; st.Rel(ids[1], ids[0]).State = "ok"; }
    st.Save();
  }
var b = WebApplication.CreateSlimBuilder();
b.WebHost.UseUrls(url);
var app = b.Build();
string Me(HttpContext c) { var h = c.Request.Headers.Authorization.ToString(); return h.StartsWith("Bearer ") && st.Tokens.TryGetValue(h[7..], out var id) && st.Users.ContainsKey(id) && !st.Suspended(id) ? id : null; }
IResult Bad(string m) => Results.Text(m, "text/plain; charset=utf-8", null, 400);
IResult Guard(HttpContext c, Func<string, IResult> f) { var me = Me(c); if (me == null) return Results.Unauthorized(); lock (st) { try { var r = f(me); st.Save(); return r; } catch (Oops e) { return Bad(e.Message); } } }

app.MapGet("/health", () => "ok");
app.MapGet("/messages-version", () => "1");
app.MapGet("/social-version", () => "1");
IResult Open(JsonNode j, Action<JsonNode> f) { lock (st) { try { f(j); st.Save(); return Results.Json(new { }); } catch (Oops e) { return Bad(e.Message); } } }
app.MapPost("/request-reset", async (HttpRequest r) => Open(await JsonNode.ParseAsync(r.Body), st.RequestReset));
app.MapPost("/recover", async (HttpRequest r) => Open(await JsonNode.ParseAsync(r.Body), st.Recover));
app.MapPost("/auth", async (HttpContext c) =>
{
  var j = await JsonNode.ParseAsync(c.Request.Body);
  // The sign-in page's form (with a device id) reads errors as JSON {error}; the older form as text.
  IResult No(string m) => j?["device"] is null ? Bad(m) : Results.Json(new { error = m }, statusCode: 400);
  string id = ((string)j?["id"] ?? "").Trim().ToLowerInvariant(), pw = (string)j?["password"] ?? "";
  lock (st)
  {
    if (id.Length is < 3 or > 32 || !id.All(ch => char.IsAsciiLetterOrDigit(ch) || ch is '_' or '.' or '-')) return No("Id invalid (3-32 litere, cifre, _ . -).");
    if ((bool?)j["register"] == true)
    {
      if (st.Users.ContainsKey(id)) return No("Id-ul este deja folosit.");
      if (pw.Length < 8) return No("Parola trebuie să aibă cel puțin 8 caractere.");
      st.Register(id, pw);
      if ((string)j["initial"] is { Length: > 0 } ini) st.Users[id].Status = ini;
    }
    else if (!st.Users.TryGetValue(id, out var u) || !u.Check(pw)) return No("Id sau parolă greșită.");
    else if (st.Suspended(id)) return No("Contul este suspendat.");
    else if (!st.Factor(id, (string)j["otp"])) return Results.Json(new { error = "Introdu codul din aplicația de autentificare." }, statusCode: 428);
    var t = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    st.Tokens[t] = id; st.Save();
    // A "partial" session (keep signed in) gets its token back as the ticket that later starts resume with.
    return Results.Json(new { id, token = t, ticket = (string)j["session"] == "partial" ? t : null });
  }
});
app.MapPost("/api", async (HttpContext c) => { var j = await JsonNode.ParseAsync(c.Request.Body) as JsonObject ?? []; return Guard(c, me => Results.Json(st.Op(me, j, c.Request.Headers.Authorization.ToString()[7..]))); });
app.MapPost("/files/{peer}", async (HttpContext c, string peer, string name) =>
{
  using var ms = new MemoryStream(); await c.Request.Body.CopyToAsync(ms);
  string box = c.Request.Headers["X-Valraren-Box"];
  return Guard(c, me =>
  {
    if (ms.Length is < 1 or > 10_485_760) throw new Oops("Limita unui atașament este 10 MiB.");
    var m = st.Send(me, peer, box ?? "Fișier: " + Path.GetFileName(name), null, 0);
    m.FileName = Path.GetFileName(name); m.Size = ms.Length; st.Files[m.Id] = ms.ToArray();
    return Results.Json(new { id = m.Id });
  });
});
app.MapGet("/files/{id:long}", (HttpContext c, long id) => Guard(c, me =>
  st.Messages.FirstOrDefault(m => m.Id == id) is { } m && st.Sees(me, m) && st.Files.TryGetValue(id, out var f) ? Results.Bytes(f, "application/octet-stream") : Results.NotFound()));
app.MapPost("/social/publish", async (HttpContext c) =>
{
  var j = await JsonNode.ParseAsync(c.Request.Body);
  return Guard(c, me =>
  {
    var text = (string)j?["text"] ?? "";
    if (text.Length > 2000) throw new Oops("Text prea lung.");
    var p = new Post { Id = ++st.Seq, Author = me, Text = text, Created = Now(), Moment = (bool?)j?["moment"] == true };
    if ((string)j?["image"] is { } img) p.Image = Convert.FromBase64String(img);
    st.Posts.Add(p);
    return Results.Json(new { id = p.Id, now = Now() });
  });
});
app.MapGet("/social/photo/{id:long}", (HttpContext c, long id) => Guard(c, me => st.Posts.FirstOrDefault(p => p.Id == id) is { Image: { } i } ? Results.Bytes(i, "image/jpeg") : Results.NotFound()));
app.MapGet("/social/video-providers", (HttpContext c) => Guard(c, me => Results.Json(new { youtube = Environment.GetEnvironmentVariable("VALRAREN_YOUTUBE_CLIENT") ?? "", tiktok = Environment.GetEnvironmentVariable("VALRAREN_TIKTOK_CLIENT") ?? "" })));
Updates.Map(app, data);
app.MapPost("/social/videos", (HttpContext c) => Guard(c, me =>
{
  string file = data == null ? null : Path.Combine(data, "videos.txt");
  return Results.Json((File.Exists(file) ? File.ReadAllLines(file) : []).Select(l => l.Split('\t')).Where(v => v.Length > 1).Select(v => new { Title = v[0], Url = v[1] }));
}));
app.Run();

static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

class Oops(string m) : Exception(m);
class User
{
  public string Salt, Hash, Status = "Online", Photo = "", Profile = "{}", Vault = "";
  public int Face;
  public long Seen, Typed;
  public string TypingTo = "";
  public bool Idle;
  public Dictionary<long, string> Groups = [];
  public bool Check(string pw) => CryptographicOperations.FixedTimeEquals(Convert.FromHexString(Hash), Derive(pw, Convert.FromHexString(Salt)));
  public static byte[] Derive(string pw, byte[] salt) => Rfc2898DeriveBytes.Pbkdf2(pw, salt, 100_000, HashAlgorithmName.SHA256, 32);
  public void SetPassword(string pw) { var salt = RandomNumberGenerator.GetBytes(16); Salt = Convert.ToHexString(salt); Hash = Convert.ToHexString(Derive(pw, salt)); }
}
class Rel { public string State = "out", Nickname = ""; public long Folder, Read; public bool Favorite, CanSeeMe = true, Blocked; public string Vault; }
class Msg
{
  public long Id, Time, Size, Reply, Rev; public int BuzzTheme; public string From, To, Body, FileName, KeyTag, Digest; public JsonNode Style;
  public bool Edited, Deleted, Pinned; public List<string> Stars = []; public Dictionary<string, string> Reactions = [];
}
// Since: per member, the last message id when that member joined (0 for the owner); the room keeps messages above it.
class RoomRec { public long Id; public string Title, Owner, Vault; public int Scene; public List<string> Members = [], Pending = []; public Dictionary<string, long> Seen = [], Since = []; }
// Both call pages offer at start; the first offer (call-invite) makes its sender the offerer, and the other side answers it.
class CallRec { public string Id, Caller, Callee, Room, Offerer; public bool Video, Accepted; public string Offer = "", Answer = ""; }
class Party { public string Host, Clip = "", Room; public bool Playing; public long Ms, At, Revision; public List<string> Viewers = [], Guests = []; }
class Post { public long Id, Created; public string Author, Text; public bool Moment; public byte[] Image; public List<string> Likes = []; }
partial class State
{
  public Dictionary<string, User> Users = [];
  public Dictionary<string, string> Tokens = [];
  public Dictionary<string, Dictionary<string, Rel>> Rels = [];
  public List<Msg> Messages = [];
  public Dictionary<long, byte[]> Files = [];
  public List<RoomRec> Rooms = [];
  public List<CallRec> Calls = [];
  public List<Post> Posts = [];
  public List<string[]> Reports = [];
  public Dictionary<string, List<string[]>> Boards = [];
  public List<Party> Parties = [];
  public long Seq, Rev;
  string path;
  static readonly JsonSerializerOptions opt = new() { IncludeFields = true };
  public static State Load(string folder)
  {
    State s = null;
    var p = folder == null ? null : Path.Combine(folder, "state.json");
    if (p != null && File.Exists(p)) s = JsonSerializer.Deserialize<State>(File.ReadAllText(p), opt);
    s ??= new(); s.path = p; return s;
  }
  public void Save() { if (path == null) return; Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(this, opt)); File.Move(path + ".tmp", path, true); }
  public void Register(string id, string pw) { Users[id] = new User(); Users[id].SetPassword(pw); }
  public Rel Rel(string a, string b) { if (!Rels.TryGetValue(a, out var d)) Rels[a] = d = []; if (!d.TryGetValue(b, out var r)) d[b] = r = new(); return r; }
  Rel Find(string a, string b) => Rels.GetValueOrDefault(a)?.GetValueOrDefault(b);
  bool Friends(string a, string b) => Find(a, b)?.State == "ok" && Find(b, a)?.State == "ok";
  RoomRec RoomOf(string to) => long.TryParse(to.TrimStart('@'), out var n) ? Rooms.FirstOrDefault(r => r.Id == n) : null;
  public bool Sees(string me, Msg m) => m.From == me || m.To == me || (m.To.StartsWith('@') && RoomOf(m.To) is { } r && r.Members.Contains(me) && m.Id > r.Since.GetValueOrDefault(me));
  static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
  // While Invizibil a user shows only to the friends he lets see him (CanSeeMe); idle, he shows as Inactiv.
  bool Hides(string id, string viewer) => Users[id].Status == "Invizibil" && Find(id, viewer)?.CanSeeMe != true;
  bool Online(string id, string viewer) => Users.TryGetValue(id, out var u) && Now() - u.Seen < 30_000 && !Hides(id, viewer);
  string Presence(string id, string viewer) => Hides(id, viewer) ? "Offline" : Users[id].Idle ? "Inactiv" : Users[id].Status;

  public Msg Send(string me, string to, string body, JsonNode style, long reply)
  {
    if (to.StartsWith('@')) { if (RoomOf(to)?.Members.Contains(me) != true) throw new Oops("Nu ești în această conferință."); to = "@" + RoomOf(to).Id; }
    else if (!Friends(me, to)) throw new Oops("Poți scrie doar prietenilor.");
    else if (Find(to, me).Blocked) throw new Oops("Mesajul nu poate fi trimis.");
    if (body.Length > 65536) throw new Oops("Mesaj prea lung.");
    var m = new Msg { Id = ++Seq, From = me, To = to, Body = body, Time = Now(), Style = style?.DeepClone(), Reply = reply, Rev = ++Rev,
      BuzzTheme = body != "BUZZ!!!" ? 0 : to.StartsWith('@') ? RoomOf(to).Scene : SceneOf(me, to) };
    if (body.StartsWith("~Y1~") && body.Length > 37 && body[36] == '~') m.KeyTag = body[4..36];
    Messages.Add(m); return m;
  }
  object Wire(string me, Msg m) => new
  {
    m.Id, m.From, m.To, Body = m.Deleted ? "Mesaj șters" : m.Body, m.Time, FileName = m.Deleted ? null : m.FileName, Size = m.Deleted ? 0 : m.Size, m.BuzzTheme, m.Style, m.Reply, m.Edited, m.Deleted, m.Pinned,
    Star = m.Stars.Contains(me), Reactions = string.Join(",", m.Reactions.Select(r => r.Key + ":" + r.Value)), m.KeyTag, m.Digest
  };
  object LiveCall(string me, CallRec c) => c == null ? null : new
  {
    c.Id, Peer = c.Room ?? (c.Caller == me ? c.Callee : c.Caller), Outgoing = c.Caller == me, c.Video, c.Accepted,
    // The other side's description, null until it is there, so that CallWindow hands each page exactly one.
    Description = (c.Offerer == me ? c.Answer : c.Offerer != null ? c.Offer : "") is { Length: > 0 } d ? d : null, c.Room, Host = c.Caller
  };
  CallRec CallFor(string me, string id) => Calls.FirstOrDefault(c => c.Id == id && (c.Caller == me || c.Callee == me)) ?? throw new Oops("Apelul nu mai există.");
  Msg Mine(string me, long id) => Messages.FirstOrDefault(m => m.Id == id && Sees(me, m)) ?? throw new Oops("Mesajul nu există.");
  static string S(JsonObject j, string k) => j[k] is JsonValue v && v.TryGetValue(out string s) ? s : "";
  static long L(JsonObject j, string k) => j[k] is JsonValue v && v.TryGetValue(out long n) ? n : 0;

  List<string[]> Board(string a, string b) { string k = Pair(a, b); if (!Boards.TryGetValue(k, out var l)) Boards[k] = l = []; return l; }
  bool Watches(string me, Party p) => p.Host == me || Friends(me, p.Host);
  Party PartyOf(string me, string room) => Parties.FirstOrDefault(p => p.Room == room && Watches(me, p)) ?? throw new Oops("Petrecerea s-a încheiat.");
  // Seconds run on from the last play or pause while the party is playing.
  object Info(Party p) => new { p.Host, p.Clip, p.Playing, Seconds = (p.Ms + (p.Playing ? Now() - p.At : 0)) / 1000.0, p.Revision, Watching = p.Viewers.Count, p.Room };
  object Watch(string me, string op, JsonObject j)
  {
    string room = S(j, "room"), clip = S(j, "clip");
    switch (op)
    {
      case "watch-list": return new { Parties = Parties.Where(p => Watches(me, p)).Select(Info).ToArray() };
      case "watch-start":
        {
          if (clip == "") throw new Oops("Alege un clip.");
          Parties.RemoveAll(p => p.Host == me);
          var p = new Party { Host = me, Clip = clip, Room = (++Seq).ToString(), At = Now(), Viewers = [me] };
          // Each friend named in guests is invited until it joins the party or the party ends.
          p.Guests = [.. (j["guests"] as JsonArray ?? []).Select(g => ((string)g ?? "").ToLowerInvariant()).Where(g => Friends(me, g)).Distinct()];
          Parties.Add(p); return new { Party = Info(p) };
        }
    }
    var party = PartyOf(me, room);
    if (!party.Viewers.Contains(me)) party.Viewers.Add(me);
    party.Guests.Remove(me);
    if (op is "watch-change" or "watch-play" or "watch-pause" && party.Host != me) throw new Oops("Doar gazda controlează clipul.");
    switch (op)
    {
      case "watch-view": break;
      case "watch-change": party.Clip = clip; party.Ms = 0; party.Playing = false; party.At = Now(); party.Revision++; break;
      case "watch-play": case "watch-pause": party.Playing = op == "watch-play"; party.Ms = L(j, "ms"); party.At = Now(); party.Revision++; break;
      case "watch-leave": party.Viewers.Remove(me); Voices.GetValueOrDefault(party.Room)?.RemoveAll(t => t.Name == me); if (party.Host == me) Parties.Remove(party); break;
      default: return Voice(me, op, j, party);
    }
    return new { Party = Info(party) };
  }

  public object Op(string me, JsonObject j, string token)
  {
    string op = S(j, "op"), to = S(j, "to").Trim().ToLowerInvariant(), body = S(j, "body"); long after = L(j, "after");
    var u = Users[me];
    if (op.StartsWith("call-") && Meetings.Any(m => m.Id == to)) return Meet(me, op, to, j);
    switch (op)
    {
      case "sync":
        u.Seen = Now(); u.Idle = j["idle"] is JsonValue iv && iv.TryGetValue(out bool idle) && idle;
        long cursor = L(j, "cursor");
        var mine = Rels.GetValueOrDefault(me) ?? [];
        var contacts = mine.Where(r => !r.Value.Blocked).Select(r =>
        {
          var o = Users.GetValueOrDefault(r.Key); var back = Find(r.Key, me); bool ok = r.Value.State == "ok";
          bool shows = ok && o != null;
          return new
          {
            Id = r.Key, r.Value.State, Status = shows ? Presence(r.Key, me) : "", Online = shows && Online(r.Key, me), Face = o?.Face ?? 0,
            Seen = r.Value.Read, Read = back?.Read ?? 0, Writing = shows && !Hides(r.Key, me) && o.TypingTo == me && Now() - o.Typed < 6000,
            Photo = shows && o.Photo != "" ? o.Photo.GetHashCode().ToString("x") : null, Scene = SceneOf(me, r.Key), r.Value.CanSeeMe, r.Value.Folder, r.Value.Nickname, r.Value.Favorite,
            Alias = shows ? JsonNode.Parse(o.Profile)?["ShareAlias"]?.GetValue<bool>() != false ? (string)JsonNode.Parse(o.Profile)?["Alias"] ?? "" : "" : ""
          };
        }).ToArray();
        var seen = Messages.Where(m => Sees(me, m)).ToList();
        var call = Calls.LastOrDefault(c => c.Caller == me || c.Callee == me);
        return new
        {
          Contacts = contacts, Messages = seen.Where(m => m.Id > after).Select(m => Wire(me, m)).ToArray(), u.Status, u.Face,
          Photo = u.Photo == "" ? null : u.Photo.GetHashCode().ToString("x"), Groups = u.Groups.Select(g => new { Id = g.Key, Title = g.Value }).ToArray(), WatchInvites = Parties.Count(p => p.Guests.Contains(me)),
          Rooms = Rooms.Where(r => r.Members.Contains(me) || r.Pending.Contains(me)).Select(r => new { Id = "@" + r.Id, r.Title, r.Owner, r.Scene, Since = r.Members.Contains(me) ? r.Since.GetValueOrDefault(me) : -1, Seen = r.Seen.GetValueOrDefault(me), Joined = r.Members.Contains(me), Members = string.Join(",", r.Members), Pending = string.Join(",", r.Pending) }).ToArray(),
          Pinned = seen.Where(m => m.Pinned).Select(m => m.Id).ToArray(), Favorites = seen.Where(m => m.Stars.Contains(me)).Select(m => m.Id).ToArray(),
          Call = LiveCall(me, call) ?? GroupCall(me), Effects = Effects(me), Admin = Admins.Contains(me), Revisions = seen.Where(m => m.Id <= after && m.Rev > cursor).Select(m => Wire(me, m)).ToArray(), Cursor = Rev,
          Vaults = mine.Select(r => (r.Key, r.Value.Vault)).Concat(Rooms.Where(r => r.Members.Contains(me)).Select(r => ("@" + r.Id, r.Vault))).Where(v => v.Vault != null).ToDictionary()
        };
      case "send":
        if (j["style"] is JsonObject sty && !(MessageStyleOk(sty))) throw new Oops("Stil invalid.");
        return new { id = Send(me, to, body, j["style"], L(j, "reply")).Id };
      case "buzz": return new { id = Send(me, to, "BUZZ!!!", null, 0).Id };
      case "edit-message": { var m = Mine(me, after); if (m.From != me) throw new Oops("Poți edita doar mesajele tale."); m.Body = body; m.Edited = true; m.Rev = ++Rev; return new { }; }
      case "delete-message": { var m = Mine(me, after); if (m.From != me) throw new Oops("Poți șterge doar mesajele tale."); m.Deleted = true; Files.Remove(m.Id); m.Rev = ++Rev; return new { }; }
      case "pin": { var m = Mine(me, after); m.Pinned = body == "1"; m.Rev = ++Rev; return new { }; }
      case "star": { var m = Mine(me, after); m.Stars.Remove(me); if (body == "1") m.Stars.Add(me); m.Rev = ++Rev; return new { }; }
      case "react": { var m = Mine(me, after); if (body == "") m.Reactions.Remove(me); else m.Reactions[me] = body[..Math.Min(body.Length, 16)]; m.Rev = ++Rev; return new { }; }
      case "read":
        if (to.StartsWith('@')) { if (RoomOf(to) is { } rr) rr.Seen[me] = after; } else if (Find(me, to) is { } rd) rd.Read = Math.Max(rd.Read, after);
        return new { };
      case "typing": u.TypingTo = to; u.Typed = Now(); return new { };
      case "status": if (body.Length > 80) throw new Oops("Status prea lung."); u.Status = body; if (body == "Invizibil") foreach (var r in Rels.GetValueOrDefault(me)?.Values.ToList() ?? []) r.CanSeeMe = false; return new { };
      case "face": u.Face = (int)after; u.Photo = ""; return new { };
      case "photo": if (body.Length > 700_000) throw new Oops("Poză prea mare."); u.Photo = body; return new { };
      case "portrait":
        { var o = Users.GetValueOrDefault(to); bool share = to == me || (Friends(me, to) && JsonNode.Parse(o.Profile)?["SharePhoto"]?.GetValue<bool>() != false); return new { data = share && o?.Photo is { Length: > 0 } p ? p : null }; }
      case "profile":
        {
          if (to == "" || to == me) return JsonNode.Parse(u.Profile);
          if (!Friends(me, to)) throw new Oops("Profil indisponibil.");
          var p = JsonNode.Parse(Users[to].Profile) as JsonObject ?? []; bool F(string k, bool d) => p[k] is JsonValue v && v.TryGetValue(out bool x) ? x : d;
          string T(string k) => (string)p[k] ?? "";
          return new { Me = to, Status = Presence(to, me), Online = Online(to, me), Photo = Users[to].Face, FirstName = F("ShareName", false) ? T("FirstName") : "", LastName = F("ShareName", false) ? T("LastName") : "", Alias = F("ShareAlias", true) ? T("Alias") : "", About = F("ShareAbout", false) ? T("About") : "", ShareName = false, ShareAlias = true, ShareAbout = false, SharePhoto = F("SharePhoto", true) };
        }
      // Client sends the fields in camel case; they are kept in Pascal case, as sync, portrait and profile read them.
      case "profile-save": { var p = j["profile"] as JsonObject ?? throw new Oops("Profil invalid."); if (p.ToJsonString().Length > 2000) throw new Oops("Profil prea lung."); u.Profile = new JsonObject(p.Select(k => KeyValuePair.Create(char.ToUpperInvariant(k.Key[0]) + k.Key[1..], k.Value?.DeepClone()))).ToJsonString(); return new { }; }
      case "add":
        {
          if (to == me || !Users.ContainsKey(to)) throw new Oops("Utilizatorul nu există.");
          var was = Find(to, me)?.State; var r = Rel(me, to); var back = Rel(to, me);
          if (was is "out" or "ok") { r.State = "ok"; back.State = "ok"; } else if (r.State != "ok") { r.State = "out"; back.State = "in"; }
          return new { };
        }
      case "remove": case "reject": case "delete": Rels.GetValueOrDefault(me)?.Remove(to); Rels.GetValueOrDefault(to)?.Remove(me); return new { };
      case "block": Rel(me, to).Blocked = true; Rel(me, to).State = Rel(me, to).State; return new { };
      case "unblock": if (Find(me, to) is { } bl) bl.Blocked = false; return new { };
      case "blocked": return Rels.GetValueOrDefault(me)?.Where(r => r.Value.Blocked).Select(r => r.Key).ToArray() ?? [];
      case "report": Reports.Add([me, to, body, DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(), (++Seq).ToString()]); return new { };
      case "visibility": Rel(me, to).CanSeeMe = body == "allow"; return new { };
      case "favorite": { var r = Rel(me, to); r.Favorite = j["after"] is null ? !r.Favorite : after == 1; return new { }; }
      case "nickname": case "set-alias": Rel(me, to).Nickname = body.Length > 40 ? body[..40] : body; return new { };
      case "group-create": { var id = ++Seq; u.Groups[id] = body; return new { id }; }
      case "group-rename": if (u.Groups.ContainsKey(after)) u.Groups[after] = body; return new { };
      case "group-delete": u.Groups.Remove(after); foreach (var r in Rels.GetValueOrDefault(me)?.Values.ToList() ?? []) if (r.Folder == after) r.Folder = 0; return new { };
      case "move": Rel(me, to).Folder = u.Groups.ContainsKey(after) ? after : 0; return new { };
      case "vault-enable":
        if (to.StartsWith('@')) { var r = RoomOf(to); if (r?.Owner != me) throw new Oops("Doar organizatorul poate activa criptarea."); r.Vault = body; return new { }; }
        if (!Friends(me, to)) throw new Oops("Doar între prieteni.");
        Rel(me, to).Vault = body; Rel(to, me).Vault = body; return new { };
      case "room-create":
        {
          var r = new RoomRec { Id = ++Seq, Title = body.Length > 60 ? body[..60] : body, Owner = me, Members = [me] };
          r.Pending = to.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Where(g => g != me && Friends(me, g)).Distinct().ToList();
          Rooms.Add(r); return new { id = "@" + r.Id };
        }
      case "room-invite": { var r = RoomOf(to) ?? throw new Oops("Conferința nu există."); if (!r.Members.Contains(me) || !Friends(me, body)) throw new Oops("Nu poți invita."); if (!r.Members.Contains(body) && !r.Pending.Contains(body)) r.Pending.Add(body); return new { }; }
      case "room-accept": { var r = RoomOf(to) ?? throw new Oops("Conferința nu există."); if (r.Pending.Remove(me)) { r.Members.Add(me); r.Since[me] = Seq; } return new { }; }
      case "room-leave": { var r = RoomOf(to); r?.Pending.Remove(me); r?.Members.Remove(me); return new { }; }
      case "room-kick": { var r = RoomOf(to); if (r?.Owner != me) throw new Oops("Doar organizatorul poate elimina."); r.Members.Remove(body); r.Pending.Remove(body); return new { }; }
      case "room-close": { var r = RoomOf(to); if (r?.Owner != me) throw new Oops("Doar organizatorul poate închide."); Rooms.Remove(r); return new { }; }
      case "call-start":
        {
          var video = body == "video";
          if (to.StartsWith('@') || RoomOf(to) is { } && !Users.ContainsKey(to)) throw new Oops("Apelurile de grup nu sunt disponibile pe serverul local.");
          if (!Friends(me, to)) throw new Oops("Poți apela doar prieteni.");
          Calls.RemoveAll(c => c.Caller == me || c.Callee == me || c.Caller == to || c.Callee == to);
          var c = new CallRec { Id = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8)), Caller = me, Callee = to, Video = video };
          Calls.Add(c); return LiveCall(me, c);
        }
      case "call-invite": { var c = CallFor(me, to); if (c.Offerer == null) { c.Offerer = me; c.Offer = body; } return new { }; }
      case "call-answer": { var c = CallFor(me, to); if (c.Offerer != null && c.Offerer != me) c.Answer = body; return new { }; }
      case "call-accept": { var c = CallFor(me, to); if (c.Callee == me) c.Accepted = true; return new { }; }
      case "call-end": Calls.RemoveAll(c => c.Id == to && (c.Caller == me || c.Callee == me)); return new { };
      case "call-media": CallFor(me, to); return new { };
      case "conference": return Conference(me, after, j);
      case "scene": return Scene(me, to, after);
      case "ripple": return Ripple(me, to, j);
      case "logout": Tokens.Remove(token); return new { };
      case "social-feed": case "social":
        {
          var posts = Posts.Where(p => p.Author == me || Friends(me, p.Author)).Where(p => after == 0 || p.Id < after).OrderByDescending(p => p.Id).Take(30)
            .Select(p => new { p.Id, p.Author, p.Text, p.Created, p.Moment, Photo = p.Image != null, Likes = p.Likes.Count, Liked = p.Likes.Contains(me), Comments = 0 }).ToArray();
          return new { Posts = posts, Now = Now() };
        }
      case "mail": { string c = S(j, "contenttype"); Board(me, c[(c.IndexOf(':') + 1)..].Trim().ToLowerInvariant()).Add([me, body]); return new { }; }
      case "thread": return Board(me, S(j, "with").Trim().ToLowerInvariant()).Select(r => new { From = r[0], Text = r[1] }).ToArray();
      case "social-like": { var p = Posts.FirstOrDefault(x => x.Id == after) ?? throw new Oops("Postarea nu există."); if (!p.Likes.Remove(me)) p.Likes.Add(me); return new { Id = p.Id, Now = Now() }; }
    }
    if (op.StartsWith("watch-")) return Watch(me, op, j);
    if (op.StartsWith("play-")) return Table(me, op, to, body, after, j);
    if (op.StartsWith("sudoku-")) return Sudoku(me, op, to, after, j);
    if (op is "security-info" or "security-begin" or "security-confirm" or "security-disable" or "recovery-code" or "check-mail" or "verify-mail") return Secure(me, op, j, to, body);
    if (op.StartsWith("admin-")) return Admin(me, op, to, after);
    throw new Oops("Operația „" + op + "” nu este disponibilă pe serverul local.");
  }
  static readonly string[] Fonts = ["Segoe UI", "Arial", "Calibri", "Cambria", "Comic Sans MS", "Consolas", "Georgia", "Tahoma", "Times New Roman", "Verdana"];
  static bool MessageStyleOk(JsonObject s) => Fonts.Contains((string)s["font"] ?? (string)s["Font"] ?? "Segoe UI");
}
