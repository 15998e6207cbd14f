// Stand-in for the bundled chat server, part two: Sudoku duels, chat backdrops and ripples, group calls
// in conferences and the voice chat of watch parties, as src/Sudoku.cs, Chat.cs, Main.cs, CallWindow.cs
// and WatchWindow.cs send and read them.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

class Duel { public long Id, Start, Elapsed; public int Level; public string Creator, Winner = ""; public bool Accepted; public int[] Puzzle, Solution; }
class Splash { public string From, To; public long Seq; public int X, Y; }
class Meeting { public string Id, Host, Room; public bool Video; public List<string> Joined = [], Waiting = []; public List<string[]> Links = []; }
class Talker { public string Name, Key; public Dictionary<string, string> Signals = []; }
partial class State
{
  public Dictionary<string, Duel> Duels = [];
  public Dictionary<string, int> Scenes = [];
  public List<Splash> Splashes = [];
  public List<Meeting> Meetings = [];
  public Dictionary<string, List<Talker>> Voices = [];
  static string Pair(string a, string b) => string.CompareOrdinal(a, b) < 0 ? a + "|" + b : b + "|" + a;

  // Sudoku: one round per pair of friends; the grid stays hidden until the countdown ends.
  object Sudoku(string me, string op, string to, long after, JsonObject j)
  {
    if (!Friends(me, to)) throw new Oops("Adversar indisponibil.");
    var d = Duels.GetValueOrDefault(Pair(me, to));
    if (op is not ("sudoku-view" or "sudoku-create") && d?.Id != after) throw new Oops("Runda nu mai există.");
    switch (op)
    {
      case "sudoku-view": break;
      case "sudoku-create":
        {
          int level = (int)Math.Clamp(L(j, "index"), 0, 2); var s = Solved();
          Duels[Pair(me, to)] = d = new Duel { Id = ++Seq, Level = level, Creator = me, Solution = s, Puzzle = Holes(s, 38 + 8 * level) };
          break;
        }
      case "sudoku-accept": if (d.Creator == me || d.Accepted) throw new Oops("Provocarea nu mai așteaptă răspuns."); d.Accepted = true; break;
      case "sudoku-ready": if (d.Creator == me && d.Accepted && d.Start == 0) d.Start = Now() + 3000; break;
      case "sudoku-cancel": if (d.Start != 0) throw new Oops("Runda a început deja."); Duels.Remove(Pair(me, to)); d = null; break;
      case "sudoku-submit":
        if (d.Start == 0 || Now() < d.Start) throw new Oops("Runda nu a început.");
        if (d.Winner != "") break;
        if (j["points"] is not JsonArray p || !p.Select(x => (int?)x ?? 0).SequenceEqual(d.Solution)) throw new Oops("Soluția nu este corectă.");
        d.Winner = me; d.Elapsed = Now() - d.Start; break;
    }
    if (d == null) return new { Id = 0L, Phase = "none", Puzzle = Array.Empty<int>(), Creator = "", Winner = "", Elapsed = 0L, Level = 0 };
    string phase = d.Winner != "" ? "finished" : d.Start == 0 ? d.Accepted ? "ready" : "invited" : Now() < d.Start ? "countdown" : "playing";
    return new { d.Id, Phase = phase, Puzzle = phase is "playing" or "finished" ? d.Puzzle : [], d.Creator, d.Winner, Elapsed = d.Winner != "" ? d.Elapsed : d.Start == 0 ? 0 : Now() - d.Start, d.Level };
  }
  // A full grid from the banded base pattern, with rows, columns, bands, stacks and digits shuffled.
  static int[] Solved()
  {
    int[] Mix(int n) => [.. Enumerable.Range(0, n).OrderBy(_ => Random.Shared.Next())];
    int[] Lines() => [.. Mix(3).SelectMany(band => Mix(3).Select(x => band * 3 + x))];
    int[] rows = Lines(), cols = Lines(), digits = Mix(9);
    return [.. Enumerable.Range(0, 81).Select(i => digits[(rows[i / 9] % 3 * 3 + rows[i / 9] / 3 + cols[i % 9]) % 9] + 1)];
  }
  // Blanks up to count cells in random order, keeping each blank only while the solution stays unique.
  static int[] Holes(int[] solution, int count)
  {
    int[] g = [.. solution];
    foreach (var i in Enumerable.Range(0, 81).OrderBy(_ => Random.Shared.Next()))
    {
      if (count == 0) break;
      g[i] = 0;
      if (Solutions(g, 2) == 1) count--; else g[i] = solution[i];
    }
    return g;
  }
  static IEnumerable<int> Fits(int[] g, int i) => Enumerable.Range(1, 9).Where(d => !Enumerable.Range(0, 81).Any(k => g[k] == d && (k / 9 == i / 9 || k % 9 == i % 9 || k / 27 == i / 27 && k % 9 / 3 == i % 9 / 3)));
  // Counts the grid's solutions up to limit, always filling the blank with the fewest candidates.
  static int Solutions(int[] g, int limit)
  {
    int best = -1; int[] options = null;
    for (int i = 0; i < 81; i++) if (g[i] == 0 && Fits(g, i).ToArray() is var o && (options == null || o.Length < options.Length)) { best = i; options = o; if (o.Length < 2) break; }
    if (best < 0) return 1;
    int found = 0;
    foreach (var d in options) { g[best] = d; found += Solutions(g, limit - found); g[best] = 0; if (found >= limit) break; }
    return found;
  }

  // The chat backdrop: one scene per pair of friends, or the conference's own.
  object Scene(string me, string to, long n)
  {
    if (Friends(me, to)) Scenes[Pair(me, to)] = (int)n;
    else if (!Users.ContainsKey(to) && RoomOf(to) is { } r && r.Members.Contains(me)) r.Scene = (int)n;
    else throw new Oops("Conversația nu există.");
    return new { };
  }
  int SceneOf(string me, string peer) => Scenes.GetValueOrDefault(Pair(me, peer));
  object Ripple(string me, string to, JsonObject j)
  {
    if (!Friends(me, to)) throw new Oops("Poți trimite doar prietenilor.");
    Splashes.Add(new Splash { From = me, To = to, Seq = ++Seq, X = (int)L(j, "index"), Y = (int)L(j, "after") }); return new { };
  }
  // A sync takes the ripples queued for this account.
  object[] Effects(string me)
  {
    var mine = Splashes.Where(s => s.To == me).ToList(); Splashes.RemoveAll(mine.Contains);
    return [.. mine.Select(s => new { Peer = s.From, s.Seq, s.X, s.Y })];
  }

  // Group calls: the room's call rings the chosen members; one link per pair of joined members,
  // offered by the later joiner, carries the two descriptions between them.
  object Conference(string me, long room, JsonObject j)
  {
    var r = Rooms.FirstOrDefault(x => x.Id == room && x.Members.Contains(me)) ?? throw new Oops("Nu ești în această conferință.");
    var setup = (j["setup"] as JsonArray ?? []).Select(x => (Peer: ((string)x?["peer"] ?? "").ToLowerInvariant(), Video: (bool?)x?["video"] == true)).Where(x => x.Peer != me && r.Members.Contains(x.Peer)).ToList();
    if (setup.Count == 0) throw new Oops("Alege membri ai conferinței.");
    var m = Meetings.FirstOrDefault(x => x.Room == "@" + r.Id);
    if (m == null) Meetings.Add(m = new Meeting { Id = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8)), Host = me, Room = "@" + r.Id, Video = setup.Any(x => x.Video) });
    if (!m.Joined.Contains(me)) Join(m, me);
    foreach (var (peer, _) in setup) if (!m.Joined.Contains(peer) && !m.Waiting.Contains(peer)) m.Waiting.Add(peer);
    return new { };
  }
  void Join(Meeting m, string me)
  {
    m.Waiting.Remove(me);
    foreach (var other in m.Joined) m.Links.Add([Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8)), me, other, "", ""]);
    m.Joined.Add(me);
  }
  object GroupCall(string me) => Meetings.LastOrDefault(m => m.Joined.Contains(me) || m.Waiting.Contains(me)) is { } m ? new
  {
    m.Id, Peer = m.Room, Outgoing = m.Host == me, m.Video, Accepted = m.Joined.Contains(me), Description = "", m.Room, m.Host, Participants = m.Joined, m.Waiting,
    Links = m.Links.Where(l => l[1] == me || l[2] == me).Select(l => new { Id = l[0], Peer = l[1] == me ? l[2] : l[1], Outgoing = l[1] == me, Description = l[1] == me ? l[4] : l[3] }).ToArray()
  } : null;
  // The links are made when members join. A page sends its description for a link, as JSON naming the
  // link, through call-invite or call-answer (call-sdp names it apart); media reports need nothing here.
  object Meet(string me, string op, string id, JsonObject j)
  {
    var m = Meetings.First(x => x.Id == id);
    if (!m.Joined.Contains(me) && !m.Waiting.Contains(me)) throw new Oops("Apelul nu mai există.");
    switch (op)
    {
      case "call-accept": if (!m.Joined.Contains(me)) Join(m, me); break;
      case "call-sdp": case "call-invite": case "call-answer":
        {
          string link = op == "call-sdp" ? S(j, "link") : JsonNode.Parse(S(j, "body")) is JsonObject d ? (string)d["link"] : null;
          var l = m.Links.FirstOrDefault(x => x[0] == link && (x[1] == me || x[2] == me)) ?? throw new Oops("Legătura nu există.");
          l[l[1] == me ? 3 : 4] = S(j, "body"); break;
        }
      case "call-end":
        m.Joined.Remove(me); m.Waiting.Remove(me); m.Links.RemoveAll(l => l[1] == me || l[2] == me);
        if (m.Joined.Count == 0) Meetings.Remove(m);
        break;
    }
    return new { };
  }

  // Watch-party voice: the party's voice members by session key, each with the last signal from every other member.
  object Voice(string me, string op, JsonObject j, Party party)
  {
    var keys = (j["voice"] as JsonArray ?? []).Select(x => (string)x ?? "").ToArray();
    if (!Voices.TryGetValue(party.Room, out var talkers)) Voices[party.Room] = talkers = [];
    if (op == "watch-voice-join") { talkers.RemoveAll(t => t.Name == me); talkers.Add(new Talker { Name = me, Key = keys.FirstOrDefault() ?? "" }); }
    var self = talkers.FirstOrDefault(t => t.Name == me && t.Key == keys.FirstOrDefault()) ?? throw new Oops("Nu ești în audio.");
    switch (op)
    {
      case "watch-voice-poll": case "watch-voice-join": break;
      case "watch-voice-signal":
        {
          var target = talkers.FirstOrDefault(t => keys.Length > 2 && t.Name == keys[1] && t.Key == keys[2]) ?? throw new Oops("Participantul a ieșit din audio.");
          target.Signals[self.Key] = S(j, "clip"); break;
        }
      case "watch-voice-leave": talkers.Remove(self); break;
      default: throw new Oops("Operația „" + op + "” nu este disponibilă pe serverul local.");
    }
    return new { Party = Info(party), Voice = talkers.Where(t => t != self).Select(t => new { t.Name, t.Key, Signal = self.Signals.GetValueOrDefault(t.Key, "") }).ToArray() };
  }
}
