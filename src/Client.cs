/*
 * Talks to the chat server through one HttpClient whose base address is fixed by Connect and whose
 * bearer token is set by Login. Most calls go through Post, which sends a JSON packet naming an op
 * to the api endpoint, and Read, which turns HTTP status codes into exceptions or parses the JSON
 * body. For a peer with a vault, Sync records the active key tag and Fingerprint reports it.
 * KeyFor then loads the 32-byte key from a per-server, per-account, per-peer folder protected by
 * Windows data protection, and Seal and Unseal wrap text and attachments in a secret box. Video
 * import runs a browser authorization against a one-shot local listener and hands the returned
 * code to the server; keys are cached in memory and wiped on Dispose.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Web;
using Sodium;

namespace LorviVex;

public sealed partial class Client:IDisposable
{
    /// <summary>
    /// Relaxed escaping keeps non-ASCII message text, such as diacritics, unescaped in the JSON
    /// that is sealed into encrypted payloads.
    /// </summary>
    static readonly JsonSerializerOptions serialization=new(){Encoder=JavaScriptEncoder.UnsafeRelaxedJsonEscaping};

    /// <summary>
    /// BaseAddress is null until the first Connect and can't change after that, so switching
    /// servers needs a new Client.
    /// </summary>
    readonly HttpClient http=new();
    /// <summary>
    /// Decoded profile pictures keyed by user id, filled by Photo together with versions, which
    /// records the version each cached picture came from.
    /// </summary>
    public readonly Dictionary<string,System.Windows.Media.Imaging.BitmapSource> Photos=[];
    readonly Dictionary<string,string> versions=[];
    const string Magic="~Y1~";
    /// <summary>
    /// Active key tag per peer, taken from Sync; only values of length 0 or 32 are stored. Cleared,
    /// with keys, in Login when the signed-in id changes.
    /// </summary>
    readonly System.Collections.Concurrent.ConcurrentDictionary<string,string> vaults=new();
    /// <summary>
    /// Raw 32-byte keys keyed by "peer|tag", filled by KeyFor and SetKey and zeroed in Dispose and
    /// when Login changes account.
    /// </summary>
    readonly System.Collections.Concurrent.ConcurrentDictionary<string,byte[]> keys=new();
    /// <summary>
    /// Cleared in Login when the signed-in id changes, so one account's video list never shows
    /// under another.
    /// </summary>
    internal readonly Dictionary<string,VideoChoice[]> Libraries=[];
    public string? Me{get;private set;}

    public static string Address(string text)
    {
        // Appending "/" before parsing makes relative paths such as "api" resolve under the server
        // path. Plain HTTP is accepted only for loopback hosts, and user info, query or fragment
        // are rejected.
        if(!Uri.TryCreate(text.Trim().TrimEnd('/')+"/",UriKind.Absolute,out Uri? server)||((server.Scheme!="https"&&(server.Scheme!="http"||!server.IsLoopback))||server.UserInfo!=""||server.Query!=""||server.Fragment!=""))
            throw new Exception("Folosește HTTPS sau un server HTTP local.");
        return server.AbsoluteUri;
    }

    /// <summary>
    /// Owns and disposes the reply. 428 maps to NeedFactor and 401 to SessionExpired; for 400 the
    /// server's body text becomes the error message. A successful body is deserialized as T.
    /// </summary>
    async Task<T> Read<T>(HttpResponseMessage reply)
    {
        using(reply)
        {
            // In Alpha mode, server errors and timeouts become HttpRequestException so callers can
            // treat them like network failures rather than request errors.
            if(Options.Alpha&&((int)reply.StatusCode>=500||reply.StatusCode==System.Net.HttpStatusCode.RequestTimeout))throw new HttpRequestException("Serverul Alpha nu răspunde.");
            if(reply.StatusCode==System.Net.HttpStatusCode.PreconditionRequired)throw new NeedFactor();
            if(reply.StatusCode==System.Net.HttpStatusCode.Unauthorized)throw new SessionExpired();
            if(!reply.IsSuccessStatusCode)
            {
                string message=reply.StatusCode switch
                {
                    System.Net.HttpStatusCode.BadRequest=>await reply.Content.ReadAsStringAsync(),
                    System.Net.HttpStatusCode.Forbidden=>"Acces interzis.",
                    System.Net.HttpStatusCode.TooManyRequests=>"Prea multe încercări. Așteaptă un minut.",
                    _=>"Serverul nu a putut procesa cererea."
                };
                throw new Exception(message);
            }
            return (await reply.Content.ReadFromJsonAsync<T>())!;
        }
    }
    async Task<T> Post<T>(object packet,CancellationToken cancel=default)=>await Read<T>(await http.PostAsJsonAsync("api",packet,cancel));
    async Task Connect(Options prefs)
    {
        // The normal start hands the hosted address in Alpha mode (App.OnStartup), the preview its own server.
        Uri server=new(Address(prefs.Address));
        if(http.BaseAddress==null)http.BaseAddress=server;
        else if(http.BaseAddress!=server)throw new InvalidOperationException("Reconectează-te pentru a schimba serverul.");
        // For the fixed local loopback address and port, a failed health check launches the
        // bundled server executable. It is then polled every 200 ms up to 35 times, about 7
        // seconds, before moving on.
        if(http.BaseAddress.AbsoluteUri==Options.Local)
        {
            try{await http.GetStringAsync("health");}
            catch(HttpRequestException)
            {
                string exe=Path.Combine(AppContext.BaseDirectory,"Server","Server.exe");
                if(!File.Exists(exe))throw new IOException("Lipsește Server/Server.exe. Extrage tot folderul aplicației.");
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe){UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=Path.GetDirectoryName(exe)!,Environment={["VALRAREN_DESKTOP"]="1"}})?.Dispose();
                for(int i=0;i<35;i++)
                {
                    await Task.Delay(200);
                    // A failed probe is swallowed; if all 35 fail, the version request below
                    // reports the error.
                    try{await http.GetStringAsync("health");break;}catch(HttpRequestException){}
                }
            }
        }
        using HttpResponseMessage version=await http.GetAsync("messages-version");
        if(Options.Alpha&&!version.IsSuccessStatusCode)throw new HttpRequestException("Serverul Alpha nu este disponibil.");
        // The server must answer exactly "1" for messages-version, the message format this client
        // understands.
        if(!version.IsSuccessStatusCode||await version.Content.ReadAsStringAsync()!="1")throw new Exception(Options.Alpha?"Serverul Alpha nu este disponibil. Reîncearcă mai târziu.":"Oprește serverul anterior și pornește serverul Valraren 0.19.");
    }
    public async Task Recover(Options prefs,string id,string code,string password)
    {
        await Connect(prefs);
        await Read<JsonElement>(await http.PostAsJsonAsync("recover",new{id,code,password}));
    }
    public async Task RequestEmail(Options prefs,string id)
    {
        await Connect(prefs);
        await Read<JsonElement>(await http.PostAsJsonAsync("request-reset",new{id}));
    }
    public const string Network="Serverul nu răspunde. Verifică rețeaua și încearcă din nou.";
    static string? server;
    /// <summary>The server this process signs in to: the preview's own server as StartPreview sets it, or the one --server names as App.OnStartup sets it, else the hosted one in Alpha mode, else the saved one.</summary>
    public static string Server{get=>server??=Options.Alpha?Options.PublicServer:Options.Load().Address;set=>server=value;}
    /// <summary>Drops the address read before the saved server changed.</summary>
    public static void Forget()=>server=null;
    public static string ServerName(string address)=>Uri.TryCreate(address,UriKind.Absolute,out Uri? uri)?uri.Authority:address;
    public static string? Value(JsonDocument doc,string name)=>doc.RootElement.ValueKind==JsonValueKind.Object&&doc.RootElement.TryGetProperty(name,out JsonElement v)&&v.ValueKind==JsonValueKind.String?v.GetString():null;
    /// <summary>Connects to Server ahead of the sign-in, starting the bundled local server when it is not up.</summary>
    public Task Preconnect()=>Connect(new Options{Address=Server});
    /// <summary>
    /// Signs in or registers; on success the session in the reply becomes this client's. The reply
    /// is handed back for the caller to read.
    /// </summary>
    public async Task<HttpResponseMessage> Access(string mode,string id,string password,string? otp,string device,string session)
    {
        await Connect(new Options{Address=Server});
        HttpResponseMessage reply=await http.PostAsJsonAsync("auth",new{id,password,register=mode=="register",otp,device,session});
        if(reply.IsSuccessStatusCode&&await reply.Content.ReadFromJsonAsync<Session>() is {} s){Me=s.Id;http.DefaultRequestHeaders.Authorization=new AuthenticationHeaderValue("Bearer",s.Token);}
        return reply;
    }
    /// <summary>Sets the status chosen on the sign-in page; an empty one keeps the last status.</summary>
    public async Task Presence(string status){if(status!="")await Call("status","",status);}
    /// <summary>Loads this account's conversation key tags after a sign-in, as a resumed login does.</summary>
    public Task LoadKeyTags()=>Sync(0);
    public Task<SecurityInfo> Security()=>Post<SecurityInfo>(new{op="security-info"});
    public Task<JsonElement> Factor(string op,string body="",string password="")=>Post<JsonElement>(new{op="security-"+op,body,password});
    public Task<string[]> Blocked()=>Post<string[]>(new{op="blocked"});
    public Task<Moderation> AdminList(string to="")=>Post<Moderation>(new{op="admin-list",to});
    public async Task<string> Backup()=>(await Post<JsonElement>(new{op="admin-backup"})).GetProperty("name").GetString()!;
    public Task<string> RecoveryCode(string body)=>Recovery("",body);
    /// <summary>A new recovery code, confirmed with the password and the authenticator code.</summary>
    public async Task<string> Recovery(string password,string otp)=>(await Post<JsonElement>(new{op="recovery-code",body=otp,password})).GetProperty("code").GetString()!;
    CancellationTokenSource cts=new();
    /// <summary>Cancels the pending e-mail checks; a spent source is replaced on the next read.</summary>
    public CancellationTokenSource Cts{get{if(cts.IsCancellationRequested){cts.Dispose();cts=new();}return cts;}}
    public Task<Reply> Check(string op,string to,long after)=>Post<Reply>(new{op,to,after},Cts.Token);
    /// <summary>Sends body as JSON with the given method to a path under the server.</summary>
    public async Task Request(string method,string path,object body)=>await Read<JsonElement>(await http.SendAsync(new(new HttpMethod(method),path.TrimStart('/')){Content=JsonContent.Create(body)}));
    /// <summary>Throws SessionExpired when the token is no longer valid.</summary>
    public Task Validate()=>Sync(0);
    /// <summary>
    /// Connects, then either reuses the remembered token (resume) or posts credentials to auth.
    /// When the server demands a second factor, prompt is asked once for a code and auth is
    /// retried. An empty or cancelled prompt rethrows NeedFactor.
    /// </summary>
    public async Task Login(Options prefs,string password,bool register,bool auto=false,bool resume=false,string initial="",string? otp=null,Func<string?>? prompt=null)
    {
        async Task<Session> Start()=>await Read<Session>(await http.PostAsJsonAsync("auth",new{id=prefs.Id,password,register,initial,otp}));
        await Connect(prefs);Session session;
        try{session=resume?new(prefs.Id,prefs.Resume()):await Start();}
        catch(NeedFactor) when(prompt!=null&&!register&&!resume){otp=prompt()?.Trim();if(string.IsNullOrEmpty(otp))throw;session=await Start();}
        if(Me!=session.Id){Libraries.Clear();vaults.Clear();foreach(byte[] b in keys.Values)CryptographicOperations.ZeroMemory(b);keys.Clear();}
        // The bearer header must be set before Sync and every later Post, which authenticate only
        // through it.
        Me=session.Id;http.DefaultRequestHeaders.Authorization=new AuthenticationHeaderValue("Bearer",session.Token);
        // Resume syncs from 0 to check the token and fill vaults. The token is stored only when
        // auto sign-in is chosen.
        if(resume)await Sync(0);prefs.Id=Me;prefs.Ticket="";if(auto)prefs.Remember(session.Token);
    }

    /// <summary>
    /// A "send" to a peer with any fingerprint, even the empty one, is routed through SendText so
    /// it gets encrypted with a default style instead of going out as plaintext.
    /// </summary>
    public async Task<Reply> Call(string op,string to="",string body="",long after=0,CallSetup[]? setup=null,string contenttype="")
    {
        if(op=="send"&&Fingerprint(to)!=null){await SendText(to,body,new MessageStyle());return new();}
        JsonElement reply=await Post<JsonElement>(new{op,to,body,after,setup,contenttype});
        return reply.ValueKind==JsonValueKind.Object?reply.Deserialize<Reply>(JsonSerializerOptions.Web)!:new();
    }
    /// <summary>The e-mail confirmation: the authenticator's code in body and the e-mailed code in mail.</summary>
    public Task<Reply> Call(string op,string to,string body,string mail)=>Post<Reply>(new{op,to,body,mail});
    /// <summary>The last block rows of the board shared with a peer.</summary>
    public Task<List<Row>> Call(string op,string with,int block)=>Post<List<Row>>(new{op,with,block});
    public Task Ripple(string to,int index,int after)=>Post<JsonElement>(new{op="ripple",to,index,after});
    public Task<SudokuState> Sudoku(string to,string op="sudoku-view",long after=0,int index=1,int[]? points=null)
      =>Post<SudokuState>(new{op,to,after,index,points});
    public Task<PlayState> Play(string to,string body,string op="play-view",long after=0,int index=0,int[]? points=null)
      =>Post<PlayState>(new{op,to,body,after,index,points});
    public Task<LiveCall> Dial(string peer,bool video)=>Post<LiveCall>(new{op="call-start",to=peer,body=video?"video":"audio"});
    public Task<LiveCall> DialGroup(string room,bool video,string[] guests)=>Post<LiveCall>(new{op="call-start",to=room,body=video?"video":"audio",guests});
    public Task Signal(string to,string link,string body)=>Post<JsonElement>(new{op="call-sdp",to,link,body});
    public Task<ProfileInfo> Profile(string to)=>Post<ProfileInfo>(new{op="profile",to});
    public Task SaveProfile(ProfileInfo profile)=>Post<JsonElement>(new{op="profile-save",profile});
    public async Task<string> CreateRoom(string title,IEnumerable<string> guests)
      =>(await Post<JsonElement>(new{op="room-create",to=string.Join(",",guests),body=title})).GetProperty("id").GetString()!;
    // null explicitly clears.
    public async Task Photo(string id,string? version)
    {
        // Skips the request when the cached version already matches. A reply whose data isn't a
        // string leaves the old picture and version in place.
        if(version==null){versions.Remove(id);Photos.Remove(id);return;}if(versions.GetValueOrDefault(id)==version)return;
        JsonElement photo=await Post<JsonElement>(new{op="portrait",to=id});if(photo.GetProperty("data").ValueKind==JsonValueKind.String){Photos[id]=ImageData(photo.GetProperty("data").GetBytesFromBase64(),128);versions[id]=version;}
    }
    /// <summary>
    /// OnLoad caching decodes the whole stream before the using block disposes it, and Freeze lets
    /// the image cross threads. DecodePixelWidth caps the width, keeping the aspect ratio.
    /// </summary>
    public static System.Windows.Media.Imaging.BitmapImage ImageData(byte[] data,int max)
    {
        using MemoryStream input=new(data);System.Windows.Media.Imaging.BitmapImage photo=new();photo.BeginInit();photo.CacheOption=System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;photo.StreamSource=input;photo.DecodePixelWidth=max;photo.EndInit();photo.Freeze();return photo;
    }
    public async Task Upload(string peer,string path)
    {
        // 10,485,760 bytes is 10 MiB; empty files are also rejected.
        long length=new FileInfo(path).Length;if(length<1||length>10_485_760)throw new Exception("Alege un fișier între 1 octet și 10 MiB.");
        await UploadBytes(peer,Path.GetFileName(path),await File.ReadAllBytesAsync(path));
    }
    public async Task UploadBytes(string peer,string path,byte[] buffer)
    {
        if(buffer.Length is <1 or >10_485_760)throw new IOException("Limita unui atașament este 10 MiB.");
        string name=Path.GetFileName(path);string? box=null;string? fingerprint=Fingerprint(peer);
        if(fingerprint!=null)
        {
            // Sealing adds a 24-byte nonce and a 16-byte tag, 40 bytes in all. Capping plaintext
            // at 10,485,720 keeps the sealed upload within 10 MiB.
            if(buffer.Length>10_485_720)throw new IOException("Fișier prea mare pentru criptare.");
            // The header box seals the real file name and a SHA-256 of the plaintext. The server
            // sees only the generic name and the ciphertext.
            box=Encode(peer,"Fișier: "+name,null!,0,name,Convert.ToHexString(SHA256.HashData(buffer)));name="sealed.bin";buffer=Seal(buffer,KeyFor(peer,fingerprint));
        }
        using HttpRequestMessage request=new(HttpMethod.Post,"files/"+Uri.EscapeDataString(peer)+"?name="+Uri.EscapeDataString(name))
          {Content=new ByteArrayContent(buffer)};if(box!=null)request.Headers.Add("X-Valraren-Box",box);
        await Read<JsonElement>(await http.SendAsync(request));
    }
    /// <summary>
    /// Downloads exactly m.Size bytes within 25 seconds. A size outside 1 byte to 10 MiB, or a
    /// Content-Length mismatch, fails before any body is read.
    /// </summary>
    public async Task<byte[]> Bytes(Message m)
    {
        if(m.Size<1||m.Size>10_485_760)throw new Exception("Dimensiune invalidă.");
        using HttpResponseMessage reply=await http.GetAsync($"files/{m.Id}",HttpCompletionOption.ResponseHeadersRead);reply.EnsureSuccessStatusCode();
        if(reply.Content.Headers.ContentLength!=m.Size)throw new IOException("Fișier incomplet.");
        using CancellationTokenSource stop=new(TimeSpan.FromSeconds(25));
        using Stream input=await reply.Content.ReadAsStreamAsync(stop.Token);
        byte[] bytes=new byte[m.Size];
        await input.ReadExactlyAsync(bytes,stop.Token);
        if(m.KeyTag!=null)
        {
            // Group targets start with '@' and use the room id; otherwise the key belongs to
            // whichever side isn't the current user.
            string peer=m.To.StartsWith('@')?m.To:m.From==Me?m.To:m.From;
            bytes=Unseal(bytes,KeyFor(peer,m.KeyTag));
            // The hash recorded at upload must match the decrypted bytes, so a swapped but validly
            // sealed file is still rejected.
            if(Convert.ToHexString(SHA256.HashData(bytes))!=m.Digest)throw new IOException("Atașament modificat.");
        }
        return bytes;
    }
    /// <summary>
    /// Keys are zeroed before the dictionary is cleared, so cached key material doesn't outlive the
    /// client.
    /// </summary>
    public void Dispose(){Libraries.Clear();cts.Dispose();foreach(byte[] b in keys.Values)CryptographicOperations.ZeroMemory(b);keys.Clear();http.Dispose();}

    /// <summary>Watch-party operations name their room, clip, voice keys and playback position.</summary>
    public Task<SocialReply> Social(string op,long after=0,string body="",string[]?guests=null,string link="",long cursor=0,string room="",string clip="",string[]?voice=null,long ms=0)
      =>Post<SocialReply>(new{op,after,body,guests,link,cursor,room,clip,voice,ms});
    public async Task<SocialReply> Publish(string text,bool moment,byte[]?image)
    {
        // A dictionary is serialized here, so a missing image is sent as an explicit null while
        // the other fields keep their given names.
        Dictionary<string,object?> packet=new()
        {
            ["text"]=text,
            ["moment"]=moment,
            ["image"]=image==null?null:Convert.ToBase64String(image)
        };
        HttpResponseMessage reply=await http.PostAsync("social/publish",new StringContent(JsonSerializer.Serialize(packet),Encoding.UTF8,"application/json"));
        return await Read<SocialReply>(reply);
    }
    public Task<byte[]> SocialPhoto(long id)=>http.GetByteArrayAsync($"social/photo/{id}");

    public async Task<Feed> Sync(long after,bool idle=false,long cursor=0)
    {
        Feed f=await Post<Feed>(new{op="sync",after,idle,mesh=true,cursor});
        // Vault entries of any other length are ignored, keeping whatever tag was known before.
        // Length 0 records an empty tag.
        if(f.Vaults!=null)foreach(var v in f.Vaults)if(v.Value.Length is 0 or 32)vaults[v.Key]=v.Value;
        // Each message and revision is passed through Decode before the feed is returned.
        return f with{Messages=f.Messages.Select(Decode).ToArray(),Revisions=f.Revisions.Select(Decode).ToArray()};
    }

    /// <summary>
    /// Re-encodes with the original style and reply target; the message id travels in the after
    /// field.
    /// </summary>
    public Task Edit(string peer,Message m,string text)=>Call("edit-message","",Encode(peer,text,m.Style,m.Reply),m.Id);
    /// <summary>
    /// Plaintext sends carry style and reply as separate fields. Encrypted sends put them inside
    /// the sealed body only.
    /// </summary>
    public Task SendText(string to,string body,MessageStyle style,long reply=0)
      =>Fingerprint(to)==null
      ?Post<JsonElement>(new{op="send",to,body,style,reply})
      :Post<JsonElement>(new{op="send",to,body=Encode(to,body,style,reply)});

    // ---- user's own YouTube / TikTok videos
    internal async Task<Providers> VideoProviders(CancellationToken token)
    {
        using HttpResponseMessage reply=await http.GetAsync("social/video-providers",token);
        return await Read<Providers>(reply);
    }

    internal string VideoServer=>http.BaseAddress!.AbsoluteUri;

    /// <summary>
    /// The browser flow yields a code and verifier; the server exchanges them, using the same
    /// client id and port, for the user's video list.
    /// </summary>
    internal async Task<VideoChoice[]> ImportVideos(string provider,string clientId,CancellationToken cancel)
    {
        (string code,string verifier,int port,string callback)=await Authorize(provider,clientId,cancel);
        using HttpResponseMessage reply=await http.PostAsJsonAsync("social/videos",new{provider,clientId,code,verifier,port},cancel);
        return await Read<VideoChoice[]>(reply);
    }

    /// <summary>
    /// Authorization code flow with PKCE on a random loopback port. state is 32 random bytes as hex
    /// and verifier is 48 random bytes as base64url, 64 characters each. The challenge is the
    /// verifier's SHA-256 in base64url for YouTube and in lowercase hex otherwise.
    /// </summary>
    internal static async Task<(string Code,string Verifier,int Port,string Callback)> Authorize(string provider,string clientId,CancellationToken cancel,Action<string>? launch=null)
    {
        string state=Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        string verifier=Base64Url(RandomNumberGenerator.GetBytes(48));
        byte[] digest=SHA256.HashData(Encoding.ASCII.GetBytes(verifier));
        bool google=provider=="YouTube";
        using TcpListener listener=new(System.Net.IPAddress.Loopback,0);
        // Port 0 lets the OS choose a free port, which is then built into the redirect URI.
        listener.Start();int port=((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        string callback=$"http://127.0.0.1:{port}/callback/";
        Dictionary<string,string> query=new(){
            [google?"client_id":"client_key"]=clientId,["response_type"]="code",["redirect_uri"]=callback,
            ["scope"]=google?"https://www.googleapis.com/auth/youtube.readonly":"video.list",["state"]=state,
            ["code_challenge"]=google?Base64Url(digest):Convert.ToHexString(digest).ToLowerInvariant(),["code_challenge_method"]="S256"
        };
        if(google)query["prompt"]="select_account";
        string url=(google?"https://accounts.google.com/o/oauth2/v2/auth?":"https://www.tiktok.com/v2/auth/authorize/?")
          +string.Join("&",query.Select(k=>k.Key+"="+Uri.EscapeDataString(k.Value)));
        if(launch==null)System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url){UseShellExecute=true})?.Dispose();
        else launch(url);
        string? code=null;
        // Accepts connections until one carries a valid callback. Stray or malformed requests are
        // dropped and the next connection is awaited.
        while(code==null)
        {
            using TcpClient socket=await listener.AcceptTcpClientAsync(cancel);
            using NetworkStream stream=socket.GetStream();
            try
            {
                using CancellationTokenSource timeout=CancellationTokenSource.CreateLinkedTokenSource(cancel);timeout.CancelAfter(4000);
                byte[] buffer=new byte[16384];int count=0;
                // Reads up to 16 KiB or until the blank line that ends the headers; only the
                // request line and headers are needed.
                while(count<buffer.Length)
                {
                    int read=await stream.ReadAsync(buffer.AsMemory(count),timeout.Token);
                    if(read==0)break;
                    count+=read;
                    if(Encoding.ASCII.GetString(buffer,0,count).Contains("\r\n\r\n"))break;
                }
                string[] request=Encoding.ASCII.GetString(buffer,0,count).Split("\r\n");string[] line=request[0].Split(' ');
                // Requires "GET /callback/?... HTTP/x" and a Host header naming this exact
                // loopback port; anything else is skipped.
                if(line.Length!=3||line[0]!="GET"||!line[1].StartsWith("/callback/?",StringComparison.Ordinal)
                  ||!request.Any(x=>x.Equals("Host: 127.0.0.1:"+port,StringComparison.OrdinalIgnoreCase)))continue;
                System.Collections.Specialized.NameValueCollection parameters=HttpUtility.ParseQueryString(line[1].Split('?',2)[1]);
                // A request with a wrong state is ignored rather than answered, so only the
                // redirect for this attempt is accepted.
                if(parameters["state"]!=state)continue;
                string? result=parameters["code"];
                await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/plain\r\nCache-Control: no-store\r\nConnection: close\r\n\r\nRevino in Valraren! Messenger. Poti inchide aceasta pagina."),cancel);
                // The browser gets its reply first. A callback without a code, such as after the
                // user declines, then ends the flow with an error.
                if(string.IsNullOrEmpty(result))throw new Exception("Conectare anulată.");
                code=result;
            }
            catch(OperationCanceledException) when(!cancel.IsCancellationRequested){}
            catch(IOException) when(!cancel.IsCancellationRequested){}
        }
        listener.Stop();return (code,verifier,port,callback);
    }

    /// <summary>
    /// Example: "ab+/==" becomes "ab-_" (padding dropped, '+' to '-', '/' to '_').
    /// </summary>
    internal static string Base64Url(byte[] data)=>Convert.ToBase64String(data).TrimEnd('=').Replace('+','-').Replace('/','_');

    // ---- cryptographic messaging
    string DirectoryFor(string peer)=>Path.Combine(Options.Folder,"PrivateKeys",Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(http.BaseAddress+"|"+Me+"|"+peer))));
    /// <summary>
    /// Returns the active tag from Sync. Failing that, returns "" when the peer's folder holds a
    /// "required" marker, or null for a plaintext conversation. The "" case makes KeyFor reject the
    /// empty tag, so sends fail rather than fall back to plaintext.
    /// </summary>
    public string? Fingerprint(string peer)
    {
        if(vaults.TryGetValue(peer,out string? active))return active;
        return http.BaseAddress!=null&&File.Exists(Path.Combine(DirectoryFor(peer),"required"))?"":null;
    }
    internal bool HaveKey(string peer)
    {
        string? fingerprint=Fingerprint(peer);if(fingerprint==null||fingerprint.Length!=32)return false;
        try{KeyFor(peer,fingerprint);return true;}catch(Exception){return false;}
    }
    public static string GenerateCode()=>Convert.ToBase64String(SecretBox.GenerateKey());
    /// <summary>
    /// First 16 bytes of SHA-256 in hex, 32 characters, the exact form KeyFor checks.
    /// </summary>
    static string Tag(byte[] key)=>Convert.ToHexString(SHA256.HashData(key).AsSpan(0,16));
    /// <summary>
    /// Imports a base64 32-byte key. Without activate, its tag must equal the conversation's
    /// current fingerprint. The key is written to a temp file and moved over the final name so a
    /// crash can't leave a partial file.
    /// </summary>
    public async Task SetKey(string peer,string code,bool activate)
    {
        byte[] key;try{key=Convert.FromBase64String(code.Trim());}catch(FormatException){throw new InvalidDataException("Cheie invalidă.");}
        if(key.Length!=32)throw new InvalidDataException("Cheia trebuie să conțină 32 de octeți.");
        string tag=Tag(key);if(!activate&&Fingerprint(peer)!=tag)throw new InvalidDataException("Cheia nu corespunde amprentei conversației.");
        string directory=DirectoryFor(peer);Directory.CreateDirectory(directory);string final=Path.Combine(directory,tag),temp=final+"."+Guid.NewGuid().ToString("N");
        // The folder path is the protection entropy, so a key file copied into another
        // conversation's folder won't unprotect.
        File.WriteAllBytes(temp,ProtectedData.Protect(key,Encoding.UTF8.GetBytes(directory),DataProtectionScope.CurrentUser));File.Move(temp,final,true);
        // The server is told to enable the vault before the local "required" marker and caches are
        // set. If that call throws, the key file exists but the conversation isn't switched.
        if(activate)await Call("vault-enable",peer,tag);
        File.WriteAllText(Path.Combine(directory,"required"),tag);vaults[peer]=tag;keys[peer+"|"+tag]=key;
    }
    /// <summary>
    /// Checks the tag is 32 hex characters, then the memory cache, then the protected file. A
    /// loaded key is cached only if its own tag matches the one requested.
    /// </summary>
    byte[] KeyFor(string peer,string tag)
    {
        if(tag.Length!=32||!tag.All(char.IsAsciiHexDigit))throw new InvalidDataException("Conversație fără cheie disponibilă.");
        if(keys.TryGetValue(peer+"|"+tag,out byte[]? cached))return cached;string directory=DirectoryFor(peer),path=Path.Combine(directory,tag);
        if(!File.Exists(path))throw new InvalidDataException("Importă cheia conversației din meniul de confidențialitate.");
        byte[] key=ProtectedData.Unprotect(File.ReadAllBytes(path),Encoding.UTF8.GetBytes(directory),DataProtectionScope.CurrentUser);
        if(Tag(key)!=tag)throw new InvalidDataException("Cheie incorectă.");return keys[peer+"|"+tag]=key;
    }
    static byte[] Seal(byte[] bytes,byte[] key)
    {
        // Output layout is 24-byte nonce followed by the box (plaintext plus 16-byte tag).
        // Example: 100 bytes in gives 140 out.
        byte[] nonce=SecretBox.GenerateNonce();byte[] box=SecretBox.Create(bytes,nonce,key);int offset=0;var result=new byte[nonce.Length+box.Length];
        nonce.CopyTo(result,offset);offset+=nonce.Length;box.CopyTo(result,offset);return result;
    }
    static byte[] Unseal(byte[] bytes,byte[] key)
    {
        // 40 bytes is the nonce plus an empty plaintext's tag; SecretBox.Open throws if
        // authentication fails.
        if(bytes.Length<40)throw new InvalidDataException("Pachet incomplet.");
        return SecretBox.Open(bytes[24..],bytes[..24],key);
    }
    /// <summary>
    /// Returns plaintext unchanged when the peer has no fingerprint. Otherwise returns the marker,
    /// the key tag, "~" and the base64 of the sealed JSON payload. Author and target sit inside the
    /// sealed payload.
    /// </summary>
    string Encode(string peer,string text,MessageStyle style,long reply,string? file=null,string? digest=null)
    {
        string? fingerprint=Fingerprint(peer);if(fingerprint==null)return text;
        byte[] payload=JsonSerializer.SerializeToUtf8Bytes(new Payload(Me!,peer,text,style,reply,file,digest),serialization);
        return Magic+fingerprint+"~"+Convert.ToBase64String(Seal(payload,KeyFor(peer,fingerprint)));
    }
    /// <summary>
    /// Opens a sealed body with the conversation key named by its tag. The sealed author and
    /// target must match the message's own, so a box moved to another message is not shown. A
    /// body that can't be opened yet is kept in Wire and the message is marked Locked.
    /// </summary>
    Message Decode(Message m)
    {
        if(!m.Body.StartsWith(Magic)||m.Body.Length<37||m.Body[36]!='~')return m;
        string peer=m.To.StartsWith('@')||m.From==Me?m.To:m.From;
        try
        {
            var p=JsonSerializer.Deserialize<Payload>(Unseal(Convert.FromBase64String(m.Body[37..]),KeyFor(peer,m.Body[4..36])),serialization)!;
            if(p.Author!=m.From||p.Target!=m.To)throw new InvalidDataException("Mesaj mutat.");
            return m with{Body=p.Text,Style=p.Style,Reply=p.Reply,FileName=p.File??m.FileName,Digest=p.Digest};
        }
        catch(Exception e) when(e is InvalidDataException or FormatException or CryptographicException or JsonException or System.Security.SecurityException)
        {
            return m with{Locked=true,Wire=m.Body,OriginalFile=m.FileName,Body="🔒 Mesaj criptat",FileName=null!};
        }
    }
    /// <summary>
    /// Restores the raw wire body and original file name, clears the lock and runs Decode again,
    /// typically after a key has been imported.
    /// </summary>
    public Message Unlock(Message m)=>m.Locked?Decode(m with{Body=m.Wire,FileName=m.OriginalFile,Locked=false,Wire=null,OriginalFile=null}):m;

    private record Payload(string Author,string Target,string Text,MessageStyle Style,long Reply,string? File,string? Digest);
    internal record Providers(string Youtube,string Tiktok);
}

/// <summary>
/// Reads a sign-in reply. The server's replies carry no signature here, so this parses the JSON
/// and any malformed reply throws JsonException.
/// </summary>
public static class JsonSignature
{
    public static JsonDocument ReadTrusted(string raw)=>JsonDocument.Parse(raw);
}
