// Stand-in for the bundled chat server's account security, e-mail and admin ops (not the original):
// the authenticator (TOTP, RFC 6238: SHA-1, 30 s, 6 digits), recovery codes, e-mail confirmation and
// password reset, and the admin window's accounts and reports. There is no mail server: each mail it
// would send is appended to outbox.txt in the data folder as one line: to, subject and code, tab-separated.
// VALRAREN_ADMIN names the admin accounts (comma-separated ids).
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

class Account { public string Key = "", Pending = "", Mail = "", NewMail = "", MailCode = "", ResetCode = "", Recovery = ""; public long MailUntil, ResetUntil; public bool Suspended; }
partial class State
{
  public Dictionary<string, Account> Accounts = [];
  public static readonly string[] Admins = (Environment.GetEnvironmentVariable("VALRAREN_ADMIN") ?? "").ToLowerInvariant().Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
  Account Acc(string id) => Accounts.TryGetValue(id, out var a) ? a : Accounts[id] = new();
  public bool Suspended(string id) => Accounts.GetValueOrDefault(id)?.Suspended == true;
  // True when the account has no authenticator or code is its current code (one step either side).
  public bool Factor(string id, string code) => Accounts.GetValueOrDefault(id)?.Key is not { Length: > 0 } k || Valid(k, code);
  static bool Valid(string key, string code) { long t = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30; return key != "" && code?.Trim() is { Length: 6 } c && new[] { t - 1, t, t + 1 }.Any(s => Totp(key, s) == c); }
  static string Totp(string key, long step)
  {
    var h = HMACSHA1.HashData(Convert.FromHexString(key), BitConverter.GetBytes(System.Buffers.Binary.BinaryPrimitives.ReverseEndianness(step)));
    int o = h[^1] & 15;
    return ((System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(h.AsSpan(o)) & 0x7fffffff) % 1_000_000).ToString("D6");
  }
  static string Base32(byte[] b) => string.Concat(string.Concat(b.Select(x => Convert.ToString(x, 2).PadLeft(8, '0'))).Chunk(5).Select(c => "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567"[Convert.ToInt32(new string(c).PadRight(5, '0'), 2)]));
  static string Hash(string code) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(code.Trim().ToUpperInvariant())));
  static string Digits() => RandomNumberGenerator.GetInt32(100_000_000).ToString("D8");
  // Writes the mail into the outbox; false when the stub has no data folder to hold it.
  bool Mail(string to, string subject, string code)
  {
    if (path == null) return false;
    File.AppendAllText(Path.Combine(Path.GetDirectoryName(path), "outbox.txt"), $"{to}\t{subject}\t{code}\n");
    return true;
  }

  object Secure(string me, string op, JsonObject j, string to, string body)
  {
    var a = Acc(me);
    switch (op)
    {
      case "security-info": return new { Otp = a.Key != "", a.Mail, Smtp = path != null, Codes = a.Recovery == "" ? 0 : 1 };
      case "security-begin":
        if (!Users[me].Check(S(j, "password"))) throw new Oops("Parola nu este corectă.");
        a.Pending = Convert.ToHexString(RandomNumberGenerator.GetBytes(20)); return new { secret = Base32(Convert.FromHexString(a.Pending)) };
      case "security-confirm": // the backup code it returns is the account's recovery code from then on
        {
          if (a.Pending == "" || !Valid(a.Pending, body)) throw new Oops("Codul din aplicație nu este corect.");
          a.Key = a.Pending; a.Pending = ""; var rescue = Base32(RandomNumberGenerator.GetBytes(10)); a.Recovery = Hash(rescue); return new { rescue };
        }
      case "security-disable":
        if (!Users[me].Check(S(j, "password"))) throw new Oops("Parola nu este corectă.");
        if (!Valid(a.Key, body)) throw new Oops("Codul din aplicație nu este corect.");
        a.Key = ""; return new { Otp = false };
      case "recovery-code":
        {
          if (!Users[me].Check(S(j, "password"))) throw new Oops("Parola nu este corectă.");
          if (!Factor(me, body)) throw new Oops("Codul din aplicație nu este corect.");
          var code = Base32(RandomNumberGenerator.GetBytes(10)); a.Recovery = Hash(code); return new { code };
        }
      case "check-mail":
        {
          var code = Digits(); bool sent = to.Contains('@') && Mail(to, "Confirmă adresa de e-mail", code);
          if (sent) { a.NewMail = to; a.MailCode = code; a.MailUntil = Now() + 600_000; }
          return new { Sent = sent ? 1 : 0 };
        }
      default: // verify-mail: the e-mailed code in mail, the authenticator code in body when it is on
        if (a.MailCode != "" && a.MailUntil > Now() && S(j, "mail").Trim() == a.MailCode && Factor(me, body)) { a.Mail = a.NewMail; a.MailCode = ""; }
        return new { a.Mail };
    }
  }
  public void RequestReset(JsonNode j)
  {
    var a = Accounts.GetValueOrDefault(((string)j?["id"] ?? "").Trim().ToLowerInvariant());
    if (a?.Mail is not { Length: > 0 }) throw new Oops("Contul nu are o adresă e-mail confirmată.");
    var code = Digits();
    if (!Mail(a.Mail, "Resetarea parolei", code)) throw new Oops("Serverul nu are SMTP configurat.");
    a.ResetCode = code; a.ResetUntil = Now() + 600_000;
  }
  // Sets a new password with the e-mailed reset code (used once) or the account's recovery code, which also turns the authenticator off.
  public void Recover(JsonNode j)
  {
    string id = ((string)j?["id"] ?? "").Trim().ToLowerInvariant(), code = ((string)j?["code"] ?? "").Trim(), pw = (string)j?["password"] ?? "";
    var a = Accounts.GetValueOrDefault(id);
    bool mailed = a != null && a.ResetCode != "" && a.ResetUntil > Now() && code == a.ResetCode;
    if (!mailed && (a == null || a.Recovery == "" || Hash(code) != a.Recovery)) throw new Oops("Codul nu este corect.");
    if (pw.Length < 8) throw new Oops("Parola trebuie să aibă cel puțin 8 caractere.");
    Users[id].SetPassword(pw);
    if (mailed) a.ResetCode = ""; else a.Key = "";
  }

  object Admin(string me, string op, string to, long after)
  {
    if (!Admins.Contains(me)) throw new Oops("Acces interzis.");
    switch (op)
    {
      case "admin-list":
        return new
        {
          Users = Users.Keys.Where(k => k.Contains(to)).Order().Take(200).Select(k => new { Id = k, Admin = Admins.Contains(k), Suspended = Suspended(k) }).ToArray(),
          Issues = Reports.AsEnumerable().Reverse().Take(200).Select(r => new { Id = long.Parse(r[4]), Reporter = r[0], Peer = r[1], Reason = r[2], Stamp = long.Parse(r[3]) }).ToArray()
        };
      case "admin-resolve": Reports.RemoveAll(r => r[4] == after.ToString()); return new { };
      case "admin-suspend": case "admin-activate":
        if (!Users.ContainsKey(to)) throw new Oops("Utilizatorul nu există.");
        Acc(to).Suspended = op == "admin-suspend";
        foreach (var t in Tokens.Where(t => t.Value == to && op == "admin-suspend").ToList()) Tokens.Remove(t.Key);
        return new { };
      case "admin-backup":
        {
          if (path == null) throw new Oops("Serverul nu are un folder de date.");
          var name = $"state-{DateTime.UtcNow:yyyyMMdd-HHmmss-fff}.json"; var folder = Path.Combine(Path.GetDirectoryName(path), "Backups");
          Save(); Directory.CreateDirectory(folder); File.Copy(path, Path.Combine(folder, name)); return new { name };
        }
    }
    throw new Oops("Operația „" + op + "” nu este disponibilă pe serverul local.");
  }
}
