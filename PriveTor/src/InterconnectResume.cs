/// <summary>
/// Keeps one per-user interconnect session alive across restarts. Start stores a DPAPI-protected
/// profile with a fresh id and a random listen token, can register this executable under the Run
/// key, and launches a hidden copy of itself with the resume action. That copy enters Run, which
/// holds a byte-range lock on resume.lock and restarts the Python backend until a stop-&lt;id&gt;
/// marker appears, the backend exits cleanly, or login registration is gone. Running infers
/// liveness from that lock, and profile.lock serializes profile edits; the agent entry points reply
/// on standard output with a JSON resume_id.
/// </summary>
internal static class InterconnectResume {
    private const string RunKey=@"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName="PriveTor.Interconnect";
    private const string Action="interconnect-resume";
    /// <summary>
    /// Used both as the launch target and inside Command, so Enabled matches only a Run value
    /// written for this same executable path.
    /// </summary>
    private static readonly string AppPath=System.Reflection.Assembly.GetExecutingAssembly().Location;
    private static readonly System.Web.Script.Serialization.JavaScriptSerializer Json=new System.Web.Script.Serialization.JavaScriptSerializer();
    public static string StateDirectory {
        get {
            string root=System.Environment.GetEnvironmentVariable("LOCALAPPDATA");
            // LOCALAPPDATA is used only when it is set and absolute; otherwise the framework's
            // special folder supplies the root.
            if(string.IsNullOrEmpty(root)||!System.IO.Path.IsPathRooted(root))
                root=System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
            return System.IO.Path.Combine(root,"SelvefenRender","Interconnect");
        }
    }
    private static string ProfilePath { get { return System.IO.Path.Combine(StateDirectory,"resume.bin"); } }
    private static string LockPath { get { return System.IO.Path.Combine(StateDirectory,"resume.lock"); } }
    internal static string DefaultFolder { get { return System.IO.Path.Combine(StateDirectory,"Files"); } }
    /// <summary>
    /// This exact string is written to the Run key and compared, ignoring case, in Enabled and
    /// DisableLogin, so a Run value pointing at another path counts as not enabled and is left
    /// alone.
    /// </summary>
    private static string Command { get { return Selvefen.Win.Quote(AppPath)+" "+Action; } }
    public static bool Enabled {
        get { using(var key=Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey)) return key!=null && string.Equals(key.GetValue(ValueName) as string,Command,System.StringComparison.OrdinalIgnoreCase); }
    }
    public static bool Running {
        get {
            if(!System.IO.File.Exists(LockPath)) return false;
            // Opening exclusively and locking byte 0 succeeds only when no supervisor holds the
            // file, and the probe handle is released on dispose. Codes 32 or 33 in the low 16 bits
            // mean another process holds it, giving true; any other IOException propagates.
            try { using(var probe=new System.IO.FileStream(LockPath,System.IO.FileMode.Open,System.IO.FileAccess.ReadWrite,System.IO.FileShare.None)) { probe.Lock(0,1); return false; } }
            catch(System.IO.IOException e){ if((e.HResult & 0xffff)==32 || (e.HResult & 0xffff)==33) return true; throw; }
        }
    }
    public static System.Collections.Generic.Dictionary<string,object> Load() {
        // Returns null when no profile file exists.
        return ReadProtected<System.Collections.Generic.Dictionary<string,object>>(ProfilePath);
    }
    internal static T ReadProtected<T>(string path) where T:class {
        if(!System.IO.File.Exists(path)) return null;
        // The size is checked before the bytes are loaded.
        if(new System.IO.FileInfo(path).Length>30000) throw new System.IO.InvalidDataException("保存的互联设置过大。");
        byte[] encrypted=System.IO.File.ReadAllBytes(path);
        // CurrentUser scope means only the same Windows user can decrypt; a failed unprotect
        // throws, and that exception reaches callers.
        byte[] raw=System.Security.Cryptography.ProtectedData.Unprotect(encrypted,null,System.Security.Cryptography.DataProtectionScope.CurrentUser);
        string text=System.Text.Encoding.UTF8.GetString(raw);
        return Json.Deserialize<T>(text);
    }
    internal static void WriteProtected(string path,object value) {
        byte[] raw=System.Text.Encoding.UTF8.GetBytes(Json.Serialize(value));
        // The limit applies to the UTF-8 JSON before encryption and is checked before anything
        // touches the disk.
        if(raw.Length>=14000) throw new System.IO.InvalidDataException("互联设置过大。");
        System.IO.Directory.CreateDirectory(StateDirectory);
        // Writing to a uniquely named temp file in the same folder and then swapping it in means
        // readers see either the old or the new profile. Replace needs an existing target and Move
        // needs a missing one. The finally block removes the temp file when the swap failed.
        string temp=System.IO.Path.Combine(StateDirectory,System.Guid.NewGuid().ToString("N")+".tmp");
        try {
            System.IO.File.WriteAllBytes(temp,System.Security.Cryptography.ProtectedData.Protect(raw,null,System.Security.Cryptography.DataProtectionScope.CurrentUser));
            if(System.IO.File.Exists(path)) System.IO.File.Replace(temp,path,null);
            else System.IO.File.Move(temp,path);
        } finally { if(System.IO.File.Exists(temp)) System.IO.File.Delete(temp); }
    }
    internal static System.IO.FileStream LockProfile() {
        System.IO.Directory.CreateDirectory(StateDirectory);
        // FileShare.None makes this handle exclusive, and opening throws IOException if another
        // handle holds it, with no retry. It is separate from resume.lock, so a running supervisor
        // does not block profile edits.
        return new System.IO.FileStream(System.IO.Path.Combine(StateDirectory,"profile.lock"),System.IO.FileMode.OpenOrCreate,System.IO.FileAccess.ReadWrite,System.IO.FileShare.None);
    }
    public static string Start(object request,bool autoReconnect) {
        using(System.IO.FileStream profileLock=LockProfile()) {
            if(Running) throw new System.InvalidOperationException("已有互联连接，请先断开当前会话。");
            // A JSON round trip turns any request object, including anonymous types, into a
            // mutable dictionary keyed by its property names.
            var configuration=Json.Deserialize<System.Collections.Generic.Dictionary<string,object>>(Json.Serialize(request));
            string id=System.Guid.NewGuid().ToString("N");
            configuration["resume_id"]=id;
            byte[] tokenBytes=new byte[32];
            using(var random=System.Security.Cryptography.RandomNumberGenerator.Create()) random.GetBytes(tokenBytes);
            // Converts 32 random bytes to unpadded base64url: 44 base64 characters with one '='
            // become 43, with + and / replaced by - and _.
            configuration["listen_token"]=System.Convert.ToBase64String(tokenBytes).TrimEnd('=').Replace('+','-').Replace('/','_');
            // The profile must exist before launch, because the child reads it through Load in
            // Run.
            WriteProtected(ProfilePath,configuration);
            try {
                if(autoReconnect) {
                    using(var run=Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunKey))
                        run.SetValue(ValueName,Command,Microsoft.Win32.RegistryValueKind.String);
                }
                else if(Enabled) {
                    // Without auto-reconnect, a Run value matching this executable's command is
                    // removed.
                    DisableLogin();
                }
                LaunchSession(id);
                return id;
            } catch {
                // Any failure after the profile is written marks this id stopped and removes login
                // registration, so neither EnsureStarted nor Run resumes a half-started session.
                // The exception is then rethrown.
                StopProfile(id);
                throw;
            }
        }
    }
    private static System.Diagnostics.Process Launch(string arguments) {
        // The child is started hidden through the shell, with the executable's folder as its
        // working directory.
        var info=new System.Diagnostics.ProcessStartInfo(AppPath,arguments){UseShellExecute=true,WindowStyle=System.Diagnostics.ProcessWindowStyle.Hidden,WorkingDirectory=System.IO.Path.GetDirectoryName(AppPath)};
        // Mono's shell execute hands this process's standard handles to the supervisor, so a caller
        // reading a verb's reply to its end would wait for the whole session; Windows passes none.
        if(System.Environment.OSVersion.Platform==System.PlatformID.Unix) { info.UseShellExecute=false;info.RedirectStandardInput=info.RedirectStandardOutput=info.RedirectStandardError=true; }
        return System.Diagnostics.Process.Start(info);
    }
    private static void LaunchSession(string id) {
        // Polls every 30 ms until the child holds resume.lock, exits, or 3.5 s pass. Success
        // depends only on Running afterwards. Disposing the Process object does not end the child.
        using(System.Diagnostics.Process child=Launch(Action+" "+id)) {
            System.Diagnostics.Stopwatch wait=System.Diagnostics.Stopwatch.StartNew();
            while(!Running && !child.HasExited && wait.ElapsedMilliseconds<3500) System.Threading.Thread.Sleep(30);
            if(!Running) throw new System.InvalidOperationException("互联进程未能启动。请重试。");
        }
    }
    public static int JoinFromAgent() {
        // One character more than the accepted length: filling the whole buffer means at least
        // 4097 characters arrived. The decoder throws on invalid UTF-8.
        var input=new char[4097];
        using(var reader=new System.IO.StreamReader(System.Console.OpenStandardInput(),new System.Text.UTF8Encoding(false,true))) {
            int count=reader.ReadBlock(input,0,input.Length);
            if(count==input.Length) throw new System.ArgumentException("互联连接码过长。");
            string code=new string(input,0,count).Trim();
            if(!LooksLikeCode(code)) throw new System.ArgumentException("请使用主控电脑生成的互联连接码。");
            string id;
            // A running session is reused only when its stored code equals this one exactly,
            // ordinal comparison; a stop marker for its id means it is shutting down.
            if(Running) {
                object existingCode;
                var current=Load();
                if(current==null || !current.TryGetValue("code",out existingCode) || !string.Equals(existingCode as string,code,System.StringComparison.Ordinal))
                    throw new System.InvalidOperationException("已有互联连接。切换会话时请先断开当前连接。");
                id=ProfileId(current);
                if(System.IO.File.Exists(System.IO.Path.Combine(StateDirectory,"stop-"+id)))
                    throw new System.InvalidOperationException("上一条互联连接正在断开，请稍后重试。");
            }
            else {
                var folder=System.IO.Directory.CreateDirectory(DefaultFolder);
                // A new session gets the render role and the Files folder. Passing false also
                // removes a matching Run value.
                id=Start(new {role="render",code=code,folder=folder.FullName},false);
            }
            McpBridge.WriteUtf8(System.Console.OpenStandardOutput(),Json.Serialize(new {resume_id=id}));
            return 0;
        }
    }
    public static int ReconnectFromAgent() {
        string id=null;
        // Without a profile, the reply carries a null id and no lock is taken.
        if(System.IO.File.Exists(ProfilePath)) {
            using(System.IO.FileStream profileLock=LockProfile()) {
                var configuration=Load();
                object role;
                // Only render profiles are resumed; the cast throws if role is not a string.
                if(configuration!=null && configuration.TryGetValue("role",out role) && (string)role=="render") {
                    string candidate=ProfileId(configuration);
                    object verifiedPeer;
                    // Resumption also needs a session file that names this id as node and records
                    // verified_peer as true, plus no stop marker.
                    var session=JobFiles.Find<System.Collections.Generic.Dictionary<string,object>>(System.IO.Path.Combine(StateDirectory,"session-"+candidate+".json"));
                    object verifiedNode;
                    if(!System.IO.File.Exists(System.IO.Path.Combine(StateDirectory,"stop-"+candidate)) &&
                        session!=null && session.TryGetValue("node",out verifiedNode) && (string)verifiedNode==candidate &&
                        session.TryGetValue("verified_peer",out verifiedPeer) && object.Equals(verifiedPeer,true)) {
                        // The id is reported whether the supervisor was already running or was
                        // just launched.
                        if(!Running) LaunchSession(candidate);
                        id=candidate;
                    }
                }
            }
        }
        McpBridge.WriteUtf8(System.Console.OpenStandardOutput(),Json.Serialize(new {resume_id=id}));
        return 0;
    }
    internal static bool LooksLikeCode(string value) {
        // The string must be the literal prefix qx1: followed by 1 to 1024 base64url characters.
        // \A and \z anchor the whole string, so a trailing newline fails. For example, "qx1:ab_-9"
        // passes and "qx1:" alone fails.
        return System.Text.RegularExpressions.Regex.IsMatch(value,"\\Aqx1:[A-Za-z0-9_-]{1,1024}\\z");
    }
    public static void EnsureStarted() {
        // Acts only when login registration matches and no supervisor runs.
        if(!Enabled || Running) return;
        var configuration=Load();
        // A missing profile or a stop marker for its id means nothing to resume; a malformed id
        // throws from ProfileId.
        if(configuration==null || System.IO.File.Exists(System.IO.Path.Combine(StateDirectory,"stop-"+ProfileId(configuration)))) return;
        // Launches with no id, so Run receives a null requestedId and requires Enabled. The handle
        // is disposed at once, without waiting.
        using(Launch(Action)) {}
    }
    public static void Stop(string id) {
        using(System.IO.FileStream profileLock=LockProfile()) {
            var configuration=Load();
            // A different or missing profile id is ignored silently.
            if(configuration!=null && ProfileId(configuration)==id) StopProfile(id);
        }
    }
    private static void DisableLogin() {
        using(var run=Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey,true))
            if(run!=null && string.Equals(run.GetValue(ValueName) as string,Command,System.StringComparison.OrdinalIgnoreCase))
                run.DeleteValue(ValueName,false);
    }
    /// <summary>
    /// The empty file's existence is the signal. Nothing here deletes it, so a stopped id never
    /// resumes, and new sessions get new ids.
    /// </summary>
    private static void StopProfile(string id){ DisableLogin();System.IO.File.WriteAllText(System.IO.Path.Combine(StateDirectory,"stop-"+id),""); }
    private static string ProfileId(System.Collections.Generic.Dictionary<string,object> configuration) {
        object raw;System.Guid id;
        // resume_id must be a 32-hex-digit "N" GUID. It is returned in lowercase canonical form,
        // so file names built from it stay consistent.
        if(configuration==null || !configuration.TryGetValue("resume_id",out raw) || !System.Guid.TryParseExact(raw as string,"N",out id))
            throw new System.IO.InvalidDataException("自动重连会话标识无效。");
        return id.ToString("N");
    }
    public static int Run(string installRoot,string requestedId) {
        System.IO.Directory.CreateDirectory(StateDirectory);
        System.IO.FileStream agentLock;
        try {
            // Exclusive open plus a lock on byte 0, held for the whole supervisor lifetime.
            agentLock=new System.IO.FileStream(LockPath,System.IO.FileMode.OpenOrCreate,System.IO.FileAccess.ReadWrite,System.IO.FileShare.None);
            // Mono does not enforce FileShare.None between processes; a byte-range lock is enforced on both systems.
            agentLock.Lock(0,1);
        } catch(System.IO.IOException e){
            // Another instance already owns the supervisor.
            if((e.HResult & 0xffff)==32 || (e.HResult & 0xffff)==33) return 0;
            throw;
        }
        using(agentLock) {
            var configuration=Load();
            if(configuration==null) return 0;
            string id=ProfileId(configuration);
            // A login start (null id) requires Enabled. A start from LaunchSession must name the
            // stored id, so a stale launch for an older session exits.
            if(requestedId==null ? !Enabled : requestedId!=id) return 0;
            string stop=System.IO.Path.Combine(StateDirectory,"stop-"+id);
            if(System.IO.File.Exists(stop)) return 0;
            string post=System.IO.Path.Combine(installRoot,"Post");
            // Runs the bundled Python under installRoot\Post with -B and -X utf8, passing the
            // state folder after --background.
            var info=new System.Diagnostics.ProcessStartInfo(System.IO.Path.Combine(post,"python","python.exe"),"-B -X utf8 "+Selvefen.Win.Quote(System.IO.Path.Combine(post,"selvefen_interconnect.py"))+" --background "+Selvefen.Win.Quote(StateDirectory)) {
                WorkingDirectory=post,UseShellExecute=false,CreateNoWindow=true,
                RedirectStandardInput=true,RedirectStandardOutput=true,RedirectStandardError=true,
                StandardOutputEncoding=System.Text.Encoding.UTF8,StandardErrorEncoding=System.Text.Encoding.UTF8};
            string eventPath=System.IO.Path.Combine(StateDirectory,"background-"+id+".json");
            // Created once and reused on every restart, capturing id and eventPath.
            System.Diagnostics.DataReceivedEventHandler record=null;
            while(!System.IO.File.Exists(stop)) {
                using(System.Diagnostics.Process child=System.Diagnostics.Process.Start(info)) {
                    string processError=null;
                    // Keep a rolling diagnostic, but never mirror the
                    // backend's raw output (it contains session secrets).
                    if(record==null) record=(sender,args)=>{
                        // Ignores lines over 14000 characters and lines without an error or code
                        // type marker. Matching uses the literal text with a space after the
                        // colon.
                        if(args.Data==null || args.Data.Length>14000 ||
                            (!args.Data.Contains("\"type\": \"error\"") && !args.Data.Contains("\"type\": \"code\"")))
                            return;
                        try {
                            // Code lines are stored whole and DPAPI-protected in pairing-<id>.bin,
                            // overwriting earlier ones. Error lines overwrite eventPath in plain
                            // text. IO errors are swallowed so output reading continues.
                            if(args.Data.Contains("\"type\": \"code\""))
                                using(var secret=System.IO.File.Create(System.IO.Path.Combine(StateDirectory,"pairing-"+id+".bin"))) {
                                    byte[] raw=System.Security.Cryptography.ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(args.Data),null,System.Security.Cryptography.DataProtectionScope.CurrentUser);
                                    secret.Write(raw,0,raw.Length);
                                }
                            else System.IO.File.WriteAllText(eventPath,args.Data,System.Text.Encoding.UTF8);
                        } catch (System.IO.IOException) {}
                    };
                    child.OutputDataReceived+=record;
                    // Only the last non-blank stderr line is kept.
                    child.ErrorDataReceived+=(sender,args)=>{ if(!string.IsNullOrWhiteSpace(args.Data)) processError=args.Data; };
                    child.BeginOutputReadLine();child.BeginErrorReadLine();
                    // The profile goes to the backend as a single JSON line. Closing stdin
                    // afterwards signals end of input.
                    byte[] stdin=System.Text.Encoding.UTF8.GetBytes(Json.Serialize(configuration)+"\n");
                    child.StandardInput.BaseStream.Write(stdin,0,stdin.Length);
                    child.StandardInput.Close();
                    child.WaitForExit();
                    // Applies only to a nonzero exit with stderr text and no event file. Secret
                    // values are masked, then the text is cut to 350 characters, so 900 characters
                    // of stderr keep their first 350.
                    if(child.ExitCode!=0 && !System.IO.File.Exists(eventPath) && !string.IsNullOrWhiteSpace(processError)) {
                        // Catches failures that occur before any event was written.
                        foreach(string secretField in new[]{"code","token","listen_token"}) {object secret;if(configuration.TryGetValue(secretField,out secret) && secret is string && ((string)secret).Length>0) processError=processError.Replace((string)secret,"[已隐藏]");}
                        System.IO.File.WriteAllText(eventPath,Json.Serialize(new {type="error",message="互联后台未能启动。"+processError.Substring(0,System.Math.Min(350,processError.Length))}),System.Text.Encoding.UTF8);
                    }
                    // Exit code 0 ends supervision. A failure also ends it once login registration
                    // is gone; otherwise the backend is retried.
                    if(!Enabled || child.ExitCode==0) break;
                }
                // Waits up to 15 s in 1 s steps, stopping early on deregistration or a stop
                // marker; the outer condition then re-checks the marker.
                for(int waited=0;waited<15 && Enabled && !System.IO.File.Exists(stop);waited++) System.Threading.Thread.Sleep(1000);
            }
            return 0;
        }
    }
    /// <summary>Reads a one-time connection code from the protected
    /// pairing file written by the background process.</summary>
    public static string ConnectionCode(string id) {
        System.Guid parsed;
        // The id is rebuilt in canonical form before use, so only a 32-hex-digit name reaches the
        // file path.
        if(id==null || !System.Guid.TryParseExact(id,"N",out parsed)) return null;
        string path=System.IO.Path.Combine(StateDirectory,"pairing-"+parsed.ToString("N")+".bin");
        // Missing files and files over 16000 bytes yield null.
        if(!System.IO.File.Exists(path) || new System.IO.FileInfo(path).Length>16000) return null;
        byte[] encrypted=System.IO.File.ReadAllBytes(path);
        byte[] raw=System.Security.Cryptography.ProtectedData.Unprotect(encrypted,null,System.Security.Cryptography.DataProtectionScope.CurrentUser);
        // The stored text is the whole backend output line, parsed as JSON; a non-string code
        // value gives null.
        var value=Json.Deserialize<System.Collections.Generic.Dictionary<string,object>>(System.Text.Encoding.UTF8.GetString(raw));
        object code;
        if(!value.TryGetValue("code",out code)) return null;
        return code as string;
    }
}
internal sealed class RenderAccountSession {
	public string Username { get; set; }
	public string Device { get; set; }
	public string DeviceId { get; set; }
	public string Role { get; set; }
	public long Revision { get; set; }
	public string Group { get; set; }
	public string Token { get; set; }
	public long Expires { get; set; }
}
internal sealed class RenderAccountDevice {
	public string id { get; set; }
	public string name { get; set; }
	public string role { get; set; }
}
internal sealed class RenderAccountState {
	internal RenderAccountSession Session { get; set; }
	internal RenderAccountDevice[] Devices { get; set; }
}
/// <summary>The email login session has expired.</summary>
internal sealed class RenderEmailSessionExpiredException : System.InvalidOperationException {
	/// <summary>
	/// Derives from InvalidOperationException, so handlers catching that type also catch this one.
	/// </summary>
	internal RenderEmailSessionExpiredException() : base("邮箱登录已过期，请重新获取验证码。") {}
}
