/*
 * Runs as a browser native messaging host that keeps a browser extension's files on disk current,
 * and also carries the installer-side routines that install, repair and register it. Protocol
 * reads length-prefixed JSON requests from standard input and hands each one to Session. Session
 * validates the request and dispatches to Updater, which fetches a release envelope and zip from a
 * fixed update address. Updater stages a release in Next, then swaps Next into Extension, keeping
 * the old tree in Backup, with transaction.json marking the swap so Recover can finish or undo it
 * after an interruption. highwater.json records the newest release ever staged and blocks
 * rollbacks. Installation writes the installation id, repairs the extension, places the host
 * executable, writes the host manifest and registers it for Chrome and Edge; Unregister undoes the
 * registration and leaves a disabled marker.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

namespace Torterio.Importer {
internal sealed class Updater {
    internal readonly Paths Paths;
    internal Updater(Paths paths) { Paths=paths; }
    /// <summary>
    /// Unregister writes host-disabled.json, so every update action then fails with HELPER_DISABLED
    /// until Installation.Install deletes the file.
    /// </summary>
    internal void RequireEnabled(){ Safety.Require(!File.Exists(Paths.S("host-disabled.json")),"HELPER_DISABLED"); }
    internal byte[] Fetch(string url,int max){
        // Every failure other than UpdateException, including the timer's abort, is reported as
        // NETWORK_ERROR; UpdateException codes pass through unchanged.
        try {
            // Only two address shapes pass: the exact manifest URL, or a zip whose version has two
            // to four dotted numeric parts of one to five digits each, so "-1.2.3.zip" matches and
            // "-1.zip" does not.
            Safety.Require(url=="https://updates.example/downloads/quavidor-torterio-import-update.json" || Regex.IsMatch(url,@"^https://updates\.example/downloads/quavidor-torterio-import-\d{1,5}(\.\d{1,5}){1,3}\.zip$"),"UPDATE_INVALID");
            ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
            // Sets an overall deadline of 30 s for the manifest and 75 s for a zip, on top of the
            // 20 s per-operation timeouts.
            int timeoutMilliseconds=url=="https://updates.example/downloads/quavidor-torterio-import-update.json"?30000:75000;
            // With redirects off, a redirect is returned as-is and fails the OK status check below
            // instead of being followed.
            HttpWebRequest request=(HttpWebRequest)WebRequest.Create(url); request.AllowAutoRedirect=false; request.Timeout=20000; request.ReadWriteTimeout=20000; request.UserAgent="Torterio-Importer-Updater/"+ReleaseConfig.HelperVersion; request.AutomaticDecompression=DecompressionMethods.None;
            // The timer aborts the request at the deadline, which makes GetResponse or the read
            // throw and end up as NETWORK_ERROR.
            using (new Timer(delegate { request.Abort(); },null,timeoutMilliseconds,Timeout.Infinite))
            using (HttpWebResponse response=(HttpWebResponse)request.GetResponse()) {
                // ContentLength is -1 when the server sends no length, which passes this test and
                // leaves the limit to ReadBounded.
                Safety.Require(response.StatusCode==HttpStatusCode.OK && response.ResponseUri.AbsoluteUri==url && response.ContentLength<=max,"UPDATE_INVALID");
                using(Stream stream=response.GetResponseStream()) return Safety.ReadBounded(stream,max);
            }
        } catch(UpdateException){ throw; } catch { throw new UpdateException("NETWORK_ERROR"); }
    }
    /// <summary>
    /// Release envelope files are read with a 128 KiB cap.
    /// </summary>
    internal Release ReadRelease(string name){ return Release.Parse(Safety.LimitedFile(Paths.S(name),131072)); }
    internal Release Current(){
        // Fails unless the recorded current release matches the live Extension directory.
        Paths.Validate(); Release release=ReadRelease("current-release.json"); Safety.Require(release.Matches(Paths.Extension,true,Paths),"INSTALLATION_INVALID"); return release;
    }
    /// <summary>
    /// A missing highwater file imposes no floor. Otherwise the target must be at or above it in
    /// both sequence and version, and if either one is equal, all three of sequence, version and
    /// hash must be equal. With high = seq 7, v1.4.0: seq 7 with v1.4.1 is blocked, seq 8 with
    /// v1.4.0 is blocked, and seq 8 with v1.4.1 passes.
    /// </summary>
    internal void CheckHighwater(Release target){
        if(!File.Exists(Paths.S("highwater.json"))) return;
        Release high=ReadRelease("highwater.json");
        Safety.Require(target.Sequence>=high.Sequence && Safety.VersionOf(target.Version)>=Safety.VersionOf(high.Version),"ROLLBACK_BLOCKED");
        if(target.Sequence==high.Sequence || target.Version==high.Version) Safety.Require(target.Sequence==high.Sequence && target.Version==high.Version && target.Hash==high.Hash,"ROLLBACK_BLOCKED");
    }
    /// <summary>
    /// An equal version passes here, so Apply can report "no change" without downloading.
    /// </summary>
    internal Release Check(){
        Release current=Current();
        Release target=Release.Parse(Fetch("https://updates.example/downloads/quavidor-torterio-import-update.json",131072));
        CheckHighwater(target);
        Safety.Require(Safety.VersionOf(target.Version)>=Safety.VersionOf(current.Version),"ROLLBACK_BLOCKED");
        return target;
    }
    /// <summary>
    /// Acts only while the transaction marker exists. It tries, in order: (1) keep the new state if
    /// current-release already matches Extension; (2) roll back to Backup if previous matches it;
    /// (3) roll forward with highwater if Extension or Next holds that release; (4) accept an empty
    /// install. Anything else throws INSTALLATION_INVALID.
    /// </summary>
    internal void Recover(){
        if(!File.Exists(Paths.S("transaction.json"))) return;
        Dictionary<string,object> tx=Json.Read(Safety.LimitedFile(Paths.S("transaction.json"),2048));
        Json.Keys(tx,new[]{"schemaVersion"}); Safety.Require(Json.Number(tx,"schemaVersion")==1,"INSTALLATION_INVALID");
        Release current=null,previous=null;
        // Unreadable release files count as absent, so recovery can still choose another case.
        try { current=ReadRelease("current-release.json"); } catch {}
        try { previous=ReadRelease("previous-release.json"); } catch {}
        if(current!=null && current.Matches(Paths.Extension,true,Paths)) { Cleanup(); return; }
        if(previous!=null && previous.Matches(Paths.Backup,true,Paths)) { if(Directory.Exists(Paths.Extension)) Safety.DeleteTree(Paths.Extension,Paths.Root); Directory.Move(Paths.Backup,Paths.Extension); Safety.AtomicWrite(Paths.S("current-release.json"),previous.Envelope); Cleanup(); return; }
        // This read is unguarded. Install writes highwater.json before transaction.json, so a
        // marker left by Install has a highwater file beside it.
        Release high=ReadRelease("highwater.json");
        if(high.Matches(Paths.Extension,true,Paths)) { Safety.AtomicWrite(Paths.S("current-release.json"),high.Envelope); Cleanup(); return; }
        if(high.Matches(Paths.Next,true,Paths)) { if(Directory.Exists(Paths.Extension)) Safety.DeleteTree(Paths.Extension,Paths.Root); Directory.Move(Paths.Next,Paths.Extension); Safety.AtomicWrite(Paths.S("current-release.json"),high.Envelope); Cleanup(); return; }
        if(current==null && !Directory.Exists(Paths.Extension) && !Directory.Exists(Paths.Backup)) { Cleanup(); return; }
        throw new UpdateException("INSTALLATION_INVALID");
    }
    /// <summary>
    /// Deleting transaction.json here ends recovery; Next and Backup are cleared first.
    /// </summary>
    private void Cleanup(){
        Safety.DeleteTree(Paths.Next,Paths.Root); Safety.DeleteTree(Paths.Backup,Paths.Root);
        foreach(string name in new[]{"transaction.json","previous-release.json"}) if(File.Exists(Paths.S(name))) File.Delete(Paths.S(name));
    }
    /// <summary>
    /// Returns false when the same version and hash already match Extension, and true after a
    /// completed swap. initial is true only from the installer path, which tolerates a damaged or
    /// missing current install.
    /// </summary>
    internal bool Install(Release target,byte[] zip,bool initial){
        CheckHighwater(target);
        Release current=null;
        // The installer reads current-release without checking the directory, so a mismatching
        // tree can still be repaired. Updates use Current, which requires a match.
        if(File.Exists(Paths.S("current-release.json"))) current=initial?ReadRelease("current-release.json"):Current();
        // A same-version target must carry the same hash. If it is already in place there is
        // nothing to do; otherwise only the installer may reinstall it.
        if(current!=null && current.Version==target.Version) { Safety.Require(current.Hash==target.Hash,"ROLLBACK_BLOCKED"); if(current.Matches(Paths.Extension,true,Paths)) return false; Safety.Require(initial,"INSTALLATION_INVALID"); }
        if(current!=null) Safety.Require(Safety.VersionOf(target.Version)>=Safety.VersionOf(current.Version),"ROLLBACK_BLOCKED");
        if(current==null) Safety.Require(!Directory.Exists(Paths.Extension),"INSTALLATION_INVALID");
        // Updates (initial false) require an existing recorded installation.
        Safety.Require(initial || current!=null,"INSTALLATION_INVALID");
        Cleanup(); target.Extract(zip,Paths.Next); Safety.AtomicWrite(Path.Combine(Paths.Next,"torterio-install.json"),Json.Write(new Dictionary<string,object>{{"schemaVersion",1},{"installationId",Paths.InstallationId()}}));
        // highwater is raised as soon as the staged tree verifies, so a staged release becomes the
        // floor even if the swap below fails.
        Safety.Require(target.Matches(Paths.Next,true,Paths),"UPDATE_INVALID"); Safety.AtomicWrite(Paths.S("highwater.json"),target.Envelope);
        if(current!=null) Safety.AtomicWrite(Paths.S("previous-release.json"),current.Envelope);
        // The marker is written last, after highwater and previous-release, so Recover always
        // finds the files its cases rely on.
        Safety.AtomicWrite(Paths.S("transaction.json"),Json.Write(new Dictionary<string,object>{{"schemaVersion",1}}));
        // The swap moves Extension to Backup, moves Next to Extension, then records
        // current-release. Any failure runs Recover and then rethrows the original exception.
        try { if(Directory.Exists(Paths.Extension)) Directory.Move(Paths.Extension,Paths.Backup); Directory.Move(Paths.Next,Paths.Extension); Safety.AtomicWrite(Paths.S("current-release.json"),target.Envelope); Safety.Require(target.Matches(Paths.Extension,true,Paths),"INSTALLATION_INVALID"); Cleanup(); return true; }
        catch { Recover(); throw; }
    }
    /// <summary>
    /// Holds the true-flag lock for the whole sequence: it checks the disabled marker, finishes any
    /// interrupted transaction, checks the remote manifest, and downloads the zip (capped at
    /// target.Bytes) only when the version differs. reloadRequired mirrors applied.
    /// </summary>
    internal Dictionary<string,object> Apply(){ using(Paths.Lock(true)) { RequireEnabled(); Recover(); Release target=Check(); Release current=Current(); if(current.Version==target.Version) return new Dictionary<string,object>{{"applied",false},{"version",current.Version},{"reloadRequired",false}}; bool applied=Install(target,Fetch(target.Url,target.Bytes),false); return new Dictionary<string,object>{{"applied",applied},{"version",target.Version},{"reloadRequired",applied}}; } }
}

/// <summary>
/// Handles one host process's requests. lease holds a Paths.Lock(false) handle for the duration of
/// an import, and this session refuses applyUpdate while it is held.
/// </summary>
internal sealed class Session:IDisposable {
    internal readonly Updater Updater;
    private FileStream lease;
    internal Session(Updater updater){ Updater=updater; }
    /// <summary>
    /// Maps error codes to user-facing text. Unknown codes, including UPDATE_ERROR, get the generic
    /// retry message.
    /// </summary>
    internal static string Message(string code){
        switch(code) {
            case "IMPORT_BUSY": return "正在导入分镜或资产，完成后会自动更新。";
            case "UPDATE_BUSY": return "插件正在更新，请稍后再导入。";
            case "NETWORK_ERROR": return "更新服务暂时连接失败，请稍后重试。";
            case "ROLLBACK_BLOCKED": return "更新包版本低于已确认版本，已保留当前插件。";
            case "HELPER_UPDATE_REQUIRED": return "此版本需要更新本机助手，请下载新版助手安装包。";
            case "HELPER_DISABLED": return "本机助手已卸载，请重新运行安装器启用在线更新。";
            case "UNMANAGED_INSTALL": return "请在扩展管理页加载本机助手安装的插件目录。";
            case "INSTALLATION_INVALID": return "插件安装文件需要修复，请关闭浏览器后重新运行安装器。";
            case "BAD_REQUEST": return "更新请求格式有误。";
            case "UPDATE_INVALID": return "更新包校验未通过，已保留当前插件。";
            default: return "本机更新暂未完成，请稍后重试；需要时重新运行安装器修复。";
        }
    }
    /// <summary>
    /// A request must have exactly the three keys id, action and installationId. Every failure
    /// becomes an ok:false response rather than an exception, and unexpected exceptions are
    /// reported as UPDATE_ERROR.
    /// </summary>
    internal object Handle(Dictionary<string,object> request){
        object id=null;
        try {
            object requestId;
            // id is captured first so that error responses can echo it. An id of the wrong type or
            // longer than 80 characters stays null and causes BAD_REQUEST.
            if(request.TryGetValue("id",out requestId) && (requestId is string || requestId is int || requestId is long) && requestId.ToString().Length<=80) id=requestId;
            if(id==null||request.Count!=3||!request.ContainsKey("action")||!request.ContainsKey("installationId")) throw new UpdateException("BAD_REQUEST");
            string action=request["action"] as string;
            string installationId=request["installationId"] as string;
            // The id must be 32 lowercase hex characters and equal the locally stored installation
            // id, which is the form Installation.Install generates.
            if(installationId==null||!Regex.IsMatch(installationId,"^[a-f0-9]{32}$")||installationId!=Updater.Paths.InstallationId()) throw new UpdateException("UNMANAGED_INSTALL");
            // beginImport takes a lock only when no lease is held, keeping the handle only if the
            // enabled and installation checks pass and disposing it otherwise. getState and
            // checkUpdate hold a Lock(false) only while they run.
            object result;
            if(action=="endImport") { End(); result=new Dictionary<string,object>{{"ending",false}}; }
            else if(action=="beginImport") { if(lease==null) { FileStream handle=Updater.Paths.Lock(false); try { Updater.RequireEnabled(); Updater.Current(); lease=handle; } catch { handle.Dispose(); throw; } } result=new Dictionary<string,object>{{"ending",true}}; }
            else if(action=="applyUpdate") { if(lease!=null) throw new UpdateException("IMPORT_BUSY"); result=Updater.Apply(); }
            else if(action=="getState"||action=="checkUpdate") using(Updater.Paths.Lock(false)) { Updater.RequireEnabled(); Release current=Updater.Current(); if(action=="getState") result=new Dictionary<string,object>{{"browserVersion",ReleaseConfig.HelperVersion},{"pluginVersion",current.Version},{"importBusy",lease!=null}}; else { Release target=Updater.Check(); result=new Dictionary<string,object>{{"currentVersion",current.Version},{"latestVersion",target.Version},{"available",Safety.VersionOf(target.Version)>Safety.VersionOf(current.Version)},{"notes",target.Notes},{"browserVersion",ReleaseConfig.HelperVersion}}; } }
            else throw new UpdateException("BAD_REQUEST");
            return new Dictionary<string,object>{{"id",id},{"ok",true},{"result",result}};
        } catch(UpdateException ex) { return new Dictionary<string,object>{{"id",id},{"ok",false},{"error",new Dictionary<string,object>{{"code",ex.Code},{"message",Message(ex.Code)}}}}; }
        catch { return new Dictionary<string,object>{{"id",id},{"ok",false},{"error",new Dictionary<string,object>{{"code","UPDATE_ERROR"},{"message",Message("UPDATE_ERROR")}}}}; }
    }
    /// <summary>
    /// Calling End with no lease does nothing.
    /// </summary>
    internal void End(){ if(lease!=null) { lease.Dispose(); lease=null; } }
    internal bool HasLease { get { return lease!=null; } }
    public void Dispose(){ End(); }
}

/// <summary>
/// Frames messages as a 4-byte little-endian length followed by a JSON body, with each direction
/// capped at 64 KiB.
/// </summary>
internal static class Protocol {
    internal const int MaxMessage=65536;
    /// <summary>
    /// Loops because Stream.Read may return fewer bytes than asked. End of input before the first
    /// byte returns false only when allowEof is set; end of input mid-frame throws.
    /// </summary>
    internal static bool ReadExact(Stream input,byte[] bytes,int length,bool allowEof){
        int total=0; while(total<length) { int read=input.Read(bytes,total,length-total); if(read==0) { if(total==0 && allowEof) return false; throw new InvalidDataException(); } total+=read; } return true;
    }
    internal static void Run(Stream input,Stream output,Session session){
        byte[] prefix=new byte[4];
        while(ReadExact(input,prefix,4,true)) {
            // For example, prefix bytes 10 00 00 00 give a length of 16.
            uint length=(uint)(prefix[0]|(prefix[1]<<8)|(prefix[2]<<16)|(prefix[3]<<24));
            // A zero or oversized length throws out of Run, which Main turns into exit code 1.
            if(length==0||length>MaxMessage) throw new InvalidDataException();
            byte[] body=new byte[(int)length]; ReadExact(input,body,(int)length,false);
            object response;
            // Only a JSON parse failure reaches this catch, since Handle catches its own errors;
            // the reply then has a null id.
            try { response=session.Handle(Json.Read(body)); } catch { response=new Dictionary<string,object>{{"id",null},{"ok",false},{"error",new Dictionary<string,object>{{"code","BAD_REQUEST"},{"message",Session.Message("BAD_REQUEST")}}}}; }
            // An oversized response ends the host instead of being truncated.
            byte[] encoded=Json.Write(response); if(encoded.Length>MaxMessage) throw new InvalidDataException();
            // Flushes after each message so the browser receives each reply as soon as it is
            // written.
            uint outputLength=(uint)encoded.Length; output.Write(new byte[]{(byte)outputLength,(byte)(outputLength>>8),(byte)(outputLength>>16),(byte)(outputLength>>24)},0,4); output.Write(encoded,0,encoded.Length); output.Flush();
        }
    }
}

internal static class NativeHost {
    [STAThread]
    private static int Main(string[] args){
        Session session=null;
        try {
            if(args.Length<1 || args.Length>2 || args[0]!="chrome-extension://"+ReleaseConfig.ExtensionId+"/") return 2;
            if(args.Length==2 && !Regex.IsMatch(args[1],@"^--parent-window=\d+$")) return 2;
            Paths paths=new Paths(); paths.Validate();
            string executable=Path.GetFullPath(Assembly.GetExecutingAssembly().Location);
            // The running executable must be one of the two host names inside the Host directory,
            // compared case-insensitively.
            Safety.Require(executable.Equals(Path.Combine(paths.Host,"Torterio.Importer.Host-"+ReleaseConfig.HelperVersion+".exe"),StringComparison.OrdinalIgnoreCase)||executable.Equals(Path.Combine(paths.Host,"Torterio.Importer.Host.exe"),StringComparison.OrdinalIgnoreCase),"INSTALLATION_INVALID");
            Updater updater=new Updater(paths);
            // Finishes an interrupted swap before serving any request.
            if(File.Exists(paths.S("transaction.json"))) using(paths.Lock(true)) updater.Recover();
            session=new Session(updater);
            Protocol.Run(Console.OpenStandardInput(),Console.OpenStandardOutput(),session);
            return 0;
        } catch { return 1; }
        finally { if(session!=null) { if(session.HasLease) Thread.Sleep(2000); session.Dispose(); } }
    }
}

internal static class Installation {
    /// <summary>
    /// Both browsers' current-user host keys point at the same manifest file.
    /// </summary>
    internal static readonly string[] Registries={@"Software\Google\Chrome\NativeMessagingHosts\com.torterio.importer",@"Software\Microsoft\Edge\NativeMessagingHosts\com.torterio.importer"};
    /// <summary>
    /// A missing resource fails with INSTALLATION_INVALID; reads are capped at 8 MiB.
    /// </summary>
    internal static byte[] Resource(string name){ using(Stream stream=Assembly.GetExecutingAssembly().GetManifestResourceStream(name)) { Safety.Require(stream!=null,"INSTALLATION_INVALID"); return Safety.ReadBounded(stream,8388608); } }
    internal static string HostManifest(Paths paths){ return Path.Combine(paths.Host,"com.torterio.importer.json"); }
    /// <summary>
    /// Keeps a newer verified install. Otherwise it installs the bundled release, unless the
    /// installed release or highwater is newer than the bundle; then it installs the latest release
    /// from the update service. For example, with bundle v1.2.0 and highwater v1.3.0, it fetches
    /// the manifest, and that release must pass the highwater and current checks.
    /// </summary>
    internal static string RepairExtension(Updater updater,Release bundle,byte[] zip){
        Paths paths=updater.Paths; Release current=File.Exists(paths.S("current-release.json"))?updater.ReadRelease("current-release.json"):null;
        if(current!=null && Safety.VersionOf(current.Version)>Safety.VersionOf(bundle.Version) && current.Matches(paths.Extension,true,paths)) return current.Version;
        Release target=bundle;
        // A newer recorded release that no longer matches its directory also forces a fresh
        // download.
        bool needsLatest=current!=null && Safety.VersionOf(current.Version)>Safety.VersionOf(bundle.Version);
        if(File.Exists(paths.S("highwater.json"))) { Release high=updater.ReadRelease("highwater.json"); needsLatest=needsLatest || Safety.VersionOf(high.Version)>Safety.VersionOf(bundle.Version) || high.Sequence>bundle.Sequence; }
        if(needsLatest) {
            target=Release.Parse(updater.Fetch("https://updates.example/downloads/quavidor-torterio-import-update.json",131072));
            updater.CheckHighwater(target);
            if(current!=null) Safety.Require(Safety.VersionOf(target.Version)>=Safety.VersionOf(current.Version),"ROLLBACK_BLOCKED");
            zip=updater.Fetch(target.Url,target.Bytes);
        }
        // Install's return value is ignored; the version actually targeted is reported.
        updater.Install(target,zip,true);
        return target.Version;
    }
    /// <summary>
    /// Writes this helper's versioned executable, unless the existing manifest points at a host in
    /// the Host directory whose file version is strictly newer, in which case that path is kept.
    /// </summary>
    internal static string InstallHost(Paths paths,byte[] executable){
        Directory.CreateDirectory(paths.Host); Safety.NoLinks(paths.Host);
        string target=Path.Combine(paths.Host,"Torterio.Importer.Host-"+ReleaseConfig.HelperVersion+".exe");
        if(File.Exists(HostManifest(paths))) {
            Dictionary<string,object> manifest=Json.Read(Safety.LimitedFile(HostManifest(paths),8192));
            string existing=Json.Text(manifest,"path"); string dir=Path.GetDirectoryName(Path.GetFullPath(existing));
            if(dir.Equals(paths.Host,StringComparison.OrdinalIgnoreCase) && Regex.IsMatch(Path.GetFileName(existing),@"^Torterio\.Importer\.Host(-\d+(\.\d+){2})?\.exe$") && File.Exists(existing)) {
                Safety.NoLinks(existing);
                System.Diagnostics.FileVersionInfo info=System.Diagnostics.FileVersionInfo.GetVersionInfo(existing);
                if(!string.IsNullOrEmpty(info.FileVersion) && Safety.VersionOf(info.FileVersion)>Safety.VersionOf(ReleaseConfig.HelperVersion)) return existing;
            }
        }
        // Rewrites the executable only when it is missing or its SHA differs from the embedded
        // bytes.
        Safety.NoLinks(target); if(!File.Exists(target) || Safety.Sha(Safety.LimitedFile(target,8388608))!=Safety.Sha(executable)) Safety.AtomicWrite(target,executable);
        return target;
    }
    internal static string Install(Paths paths,byte[] envelope,byte[] zip,byte[] executable){
        // Checks the bundled zip's length and hash against its envelope before touching disk.
        Release release=Release.Parse(envelope); Safety.Require(zip.Length==release.Bytes && Safety.Sha(zip)==release.Hash,"UPDATE_INVALID");
        paths.Create();
        using(paths.Lock(true)) {
            Updater updater=new Updater(paths); updater.Recover();
            if(!File.Exists(paths.S("installation.json"))) {
                // A new installation id is allowed only when nothing is installed yet.
                Safety.Require(!Directory.Exists(paths.Extension) && !File.Exists(paths.S("current-release.json")),"INSTALLATION_INVALID");
                byte[] randomBytes=new byte[16]; using(RandomNumberGenerator random=RandomNumberGenerator.Create()) random.GetBytes(randomBytes);
                // Sixteen random bytes become 32 lowercase hex characters once BitConverter's
                // dashes are removed, matching Handle's pattern.
                string id=BitConverter.ToString(randomBytes).Replace("-","").ToLowerInvariant();
                Safety.AtomicWrite(paths.S("installation.json"),Json.Write(new Dictionary<string,object>{{"schemaVersion",1},{"installationId",id}}));
            }
            string version=RepairExtension(updater,release,zip);
            string installedExecutable=InstallHost(paths,executable);
            // allowed_origins is the same origin Main requires as its first argument.
            var host=new Dictionary<string,object>{{"name","com.torterio.importer"},{"description","示例浏览器导入插件本机更新助手"},{"path",installedExecutable},{"type","stdio"},{"allowed_origins",new[]{"chrome-extension://"+ReleaseConfig.ExtensionId+"/"}}};
            Safety.AtomicWrite(HostManifest(paths),Json.Write(host));
            foreach(string registry in Registries) using(RegistryKey key=Microsoft.Win32.Registry.CurrentUser.CreateSubKey(registry)) key.SetValue("",HostManifest(paths),RegistryValueKind.String);
            // Deleting the disabled marker re-enables the update actions.
            if(File.Exists(paths.S("host-disabled.json"))) File.Delete(paths.S("host-disabled.json"));
            return version;
        }
    }
    /// <summary>
    /// Throws, changing nothing, if any existing host key points at a different manifest. Otherwise
    /// it writes the disabled marker before deleting the keys, and missing keys are skipped without
    /// error.
    /// </summary>
    internal static void Unregister(Paths paths){
        using(paths.Lock(true)) {
            foreach(string registry in Registries) using(RegistryKey key=Microsoft.Win32.Registry.CurrentUser.OpenSubKey(registry,false)) if(key!=null) Safety.Require(String.Equals(key.GetValue("") as string,HostManifest(paths),StringComparison.OrdinalIgnoreCase),"INSTALLATION_INVALID");
            Safety.AtomicWrite(paths.S("host-disabled.json"),Json.Write(new Dictionary<string,object>{{"schemaVersion",1},{"uninstalled",true}}));
            foreach(string registry in Registries) Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(registry,false);
        }
    }
}
}
