// Stand-in for the bundled chat server, part three: the live tables of src/Main.PlayTableAndSettings.cs (X și 0, Patru în
// linie, Desen în doi), one per pair of friends and kind, as Client.Play sends and PlayState reads them.
using System.Text.Json.Nodes;

class Match { public string Owner, Winner = ""; public long Epoch; public int Version, Turn = 1; public int[] Cells; public List<int[]> Lines = []; }
partial class State
{
  public Dictionary<string, Match> Tables = [];

  // The account that opens a table first owns it and plays first; "after" names the epoch that a move,
  // line or reset is meant for, and a drawing's reply carries the lines after the count in "index"
  // (all of them for a view from an older epoch).
  object Table(string me, string op, string to, string kind, long after, JsonObject j)
  {
    if (!Friends(me, to) || kind is not ("xo" or "four" or "draw")) throw new Oops("Tabla este indisponibilă.");
    string key = Pair(me, to) + "|" + kind; int index = (int)L(j, "index");
    if (!Tables.TryGetValue(key, out var t)) Tables[key] = t = new Match { Owner = me, Epoch = ++Seq, Cells = new int[kind == "xo" ? 9 : kind == "four" ? 42 : 0] };
    if (op != "play-view" && after != t.Epoch) throw new Oops("Tabla a fost resetată.");
    switch (op)
    {
      case "play-view": break;
      case "play-reset": t.Epoch = ++Seq; t.Cells = new int[t.Cells.Length]; t.Lines.Clear(); t.Winner = ""; t.Turn = 1; t.Version++; break;
      case "play-line":
        {
          var v = (j["points"] as JsonArray ?? []).Select(x => (int?)x ?? 0).ToArray();
          if (kind != "draw" || v.Length < 3 || v.Length % 2 == 0 || v[0] is < 0 or > 7) throw new Oops("Linie invalidă.");
          t.Lines.Add([v[0], .. v.Skip(1).Select(x => Math.Clamp(x, 0, 1000))]); t.Version++; break;
        }
      case "play-move":
        {
          int p = t.Owner == me ? 1 : 2;
          if (kind == "draw" || index < 0 || index >= t.Cells.Length) throw new Oops("Mutare invalidă.");
          if (t.Winner != "") throw new Oops("Partida s-a încheiat.");
          if (t.Turn != p) throw new Oops("Nu este rândul tău.");
          // In four a piece drops to the lowest free cell of the clicked column.
          if (kind == "four") index = Enumerable.Range(0, 6).Select(r => (5 - r) * 7 + index % 7).FirstOrDefault(c => t.Cells[c] == 0, -1);
          if (index < 0 || t.Cells[index] != 0) throw new Oops(kind == "four" ? "Coloana este plină." : "Căsuța este ocupată.");
          t.Cells[index] = p; t.Turn = 3 - p; t.Version++;
          t.Winner = Row(t.Cells, kind == "xo" ? 3 : 7, kind == "xo" ? 3 : 4, index) ? p.ToString() : t.Cells.All(c => c != 0) ? "draw" : "";
          break;
        }
      default: throw new Oops("Operația „" + op + "” nu este disponibilă pe serverul local.");
    }
    return new { t.Owner, t.Epoch, t.Version, t.Cells, t.Winner, t.Turn, Lines = t.Lines.Skip(after == t.Epoch ? index : 0).ToArray() };
  }
  // True when the piece at "at" ends n in a row of its player's pieces, on a board w cells wide.
  static bool Row(int[] c, int w, int n, int at) => new[] { (1, 0), (0, 1), (1, 1), (1, -1) }.Any(d =>
  {
    int run = 1;
    foreach (int s in new[] { 1, -1 })
      for (int x = at % w + d.Item1 * s, y = at / w + d.Item2 * s; x >= 0 && x < w && y >= 0 && y < c.Length / w && c[y * w + x] == c[at]; x += d.Item1 * s, y += d.Item2 * s) run++;
    return run >= n;
  });
}
