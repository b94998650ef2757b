/*
 * Guards the importer's install and update steps: a failed check throws an UpdateException whose
 * Code is a short string such as UPDATE_INVALID or INSTALLATION_INVALID. Safety provides
 * byte-bounded reads, lowercase SHA-256 hex digests, reparse-point checks, temp-file writes and a
 * scoped recursive delete. Json parses bytes into one top-level object and checks exact key sets
 * and value types. Paths fixes the folder layout under local application data and opens a lock
 * file, shared for readers and exclusive for writers. Release parses a release document, checks a
 * downloaded zip against its size, digest and per-file hashes before writing anything, and Matches
 * re-checks an unpacked folder against the same list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Torterio.Importer {
/// <summary>
/// The message and Code are the same string, so a catch can switch on Code.
/// </summary>
internal sealed class UpdateException:Exception {
    internal readonly string Code;
    internal UpdateException(string code):base(code){ Code=code; }
}

internal static class Safety {
    internal static void Require(bool ok,string code){ if(!ok) throw new UpdateException(code); }
    /// <summary>
    /// The lowercase hex has no dashes, matching the ^[a-f0-9]{64}$ form the release document must
    /// use, so digests compare by plain string equality.
    /// </summary>
    internal static string Sha(byte[] bytes){ using(SHA256 sha=SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-","").ToLowerInvariant(); }
    /// <summary>
    /// Accepts two to four dot-separated parts of up to five digits each, e.g. 1.0.1, and rejects
    /// null, 1 or v1.0 before System.Version sees them, so Version's own exceptions never escape.
    /// </summary>
    internal static Version VersionOf(string text){ Require(text!=null && Regex.IsMatch(text,@"^\d{1,5}(\.\d{1,5}){1,3}$"),"UPDATE_INVALID"); return new Version(text); }
    internal static byte[] ReadBounded(Stream stream,int max){
        // The running total is checked before each write, so a stream longer than max fails at the
        // first chunk that would pass the limit and the rest is never read.
        using(MemoryStream result=new MemoryStream()) { byte[] buffer=new byte[81920]; int read; while((read=stream.Read(buffer,0,buffer.Length))>0) { Require(result.Length+read<=max,"UPDATE_INVALID"); result.Write(buffer,0,read); } return result.ToArray(); }
    }
    internal static byte[] LimitedFile(string path,int max){
        // NoLinks runs first so the size check and the read don't follow a reparse point; a
        // missing file and an oversized one both give INSTALLATION_INVALID.
        NoLinks(path); Require(File.Exists(path) && new FileInfo(path).Length<=max,"INSTALLATION_INVALID"); return File.ReadAllBytes(path);
    }
    internal static void NoLinks(string path){
        // Walks from the full path up through every parent to the volume root, so a link anywhere
        // above the target fails, not just at the leaf; levels that don't exist yet are skipped.
        for(string at=Path.GetFullPath(path);at!=null;at=Path.GetDirectoryName(at)) if(File.Exists(at)||Directory.Exists(at)) Require((File.GetAttributes(at)&FileAttributes.ReparsePoint)==0,"INSTALLATION_INVALID");
    }
    internal static void AtomicWrite(string path,byte[] bytes){
        // The bytes go to a sibling .tmp file first; File.Replace then swaps it over an existing
        // file, and a plain move is used when there is no file yet, since Replace needs a
        // destination.
        string temporary=path+".tmp"; File.WriteAllBytes(temporary,bytes);
        if(File.Exists(path)) File.Replace(temporary,path,null); else File.Move(temporary,path);
    }
    internal static void DeleteTree(string path,string root){
        // The root gets exactly one trailing separator before the prefix test, so a root x allows
        // x\a but neither xy nor x itself.
        string full=Path.GetFullPath(path); Require(full.StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase),"INSTALLATION_INVALID");
        // A missing folder is not an error; links are refused before the recursive delete.
        if(!Directory.Exists(full)) return; NoLinks(full); Directory.Delete(full,true);
    }
}

internal static class Json {
    internal static Dictionary<string,object> Read(byte[] bytes){
        // Strict UTF-8 decoding throws on malformed bytes; that and any parse error are swallowed
        // so they end as UPDATE_INVALID below, as does valid JSON whose top level is not an
        // object.
        object value=null; try { value=new JavaScriptSerializer().DeserializeObject(new UTF8Encoding(false,true).GetString(bytes)); } catch {}
        Dictionary<string,object> result=value as Dictionary<string,object>; Safety.Require(result!=null,"UPDATE_INVALID"); return result;
    }
    internal static byte[] Write(object value){ return new UTF8Encoding(false).GetBytes(new JavaScriptSerializer().Serialize(value)); }
    /// <summary>
    /// Both conditions are needed: equal count plus every name present means missing keys and extra
    /// keys both fail.
    /// </summary>
    internal static void Keys(Dictionary<string,object> value,string[] names){ Safety.Require(value.Count==names.Length && Array.TrueForAll(names,value.ContainsKey),"UPDATE_INVALID"); }
    /// <summary>
    /// Only whole numbers the serializer produced as int or long pass; a fractional or quoted
    /// number fails.
    /// </summary>
    internal static long Number(Dictionary<string,object> value,string key){ object number; Safety.Require(value.TryGetValue(key,out number) && (number is int || number is long),"UPDATE_INVALID"); return Convert.ToInt64(number); }
    internal static string Text(Dictionary<string,object> value,string key){ object text; Safety.Require(value.TryGetValue(key,out text) && text is string,"UPDATE_INVALID"); return (string)text; }
}

internal sealed class Paths {
    /// <summary>
    /// Everything lives under one root in the user's local application data; the state folder holds
    /// the JSON records and the lock file.
    /// </summary>
    internal readonly string Root=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Torterio","Importer");
    internal string S(string name){ return Path.Combine(Root,"state",name); }
    internal string Extension { get { return Path.Combine(Root,"extension"); } }
    internal string Next { get { return Path.Combine(Root,"extension.next"); } }
    internal string Backup { get { return Path.Combine(Root,"extension.backup"); } }
    internal string Host { get { return Path.Combine(Root,"host"); } }
    internal void Create(){ Directory.CreateDirectory(Path.Combine(Root,"state")); Validate(); }
    internal void Validate(){ Safety.Require(Directory.Exists(Path.Combine(Root,"state")),"INSTALLATION_INVALID"); Safety.NoLinks(Path.Combine(Root,"state")); }
    internal string InstallationId(){ return IdOf(Safety.LimitedFile(S("installation.json"),2048)); }
    // The stamp that installation.json and the extension's torterio-install.json share: {"schemaVersion":1,"installationId":…}.
    internal static string IdOf(byte[] stamp){
        // A parse or shape failure, a schemaVersion other than 1, or an id that isn't 32 lowercase
        // hex characters all fall through to the throw.
        try { Dictionary<string,object> value=Json.Read(stamp); Json.Keys(value,new[]{"schemaVersion","installationId"}); string id=Json.Text(value,"installationId"); if(Json.Number(value,"schemaVersion")==1 && Regex.IsMatch(id,"^[a-f0-9]{32}$")) return id; } catch {}
        throw new UpdateException("INSTALLATION_INVALID");
    }
    internal FileStream Lock(bool exclusive){
        Validate();
        // Exclusive opens read-write with no sharing, while shared opens read-only and allows
        // other readers, so readers coexist but a writer and any reader exclude each other. The
        // file is created on first use. A conflict maps to IMPORT_BUSY for the exclusive caller
        // and UPDATE_BUSY for a shared one.
        try { return new FileStream(S("update.lock"),FileMode.OpenOrCreate,exclusive?FileAccess.ReadWrite:FileAccess.Read,exclusive?FileShare.None:FileShare.Read); }
        catch(IOException) { throw new UpdateException(exclusive?"IMPORT_BUSY":"UPDATE_BUSY"); }
    }
}

internal sealed class Release {
    /// <summary>
    /// Envelope keeps the raw document bytes as received.
    /// </summary>
    internal long Sequence; internal string Version,Url,Hash,Notes; internal int Bytes; internal byte[] Envelope;
    /// <summary>
    /// Maps each zip entry name to its SHA-256 hex; the keys compare ordinally, so names are
    /// case-sensitive.
    /// </summary>
    private readonly Dictionary<string,string> files=new Dictionary<string,string>(StringComparer.Ordinal);
    internal static Release Parse(byte[] envelope){
        Dictionary<string,object> value=Json.Read(envelope); Release release=new Release{Envelope=envelope};
        Json.Keys(value,new[]{"schemaVersion","sequence","version","helperVersion","url","bytes","sha256","notes","files"});
        // The release may require at most this build's helper version; e.g. helperVersion 1.0.2
        // against 1.0.1 gives HELPER_UPDATE_REQUIRED before the other fields are checked.
        Safety.Require(Safety.VersionOf(Json.Text(value,"helperVersion"))<=Safety.VersionOf(ReleaseConfig.HelperVersion),"HELPER_UPDATE_REQUIRED");
        release.Sequence=Json.Number(value,"sequence"); release.Version=Json.Text(value,"version"); Safety.VersionOf(release.Version);
        release.Url=Json.Text(value,"url"); release.Hash=Json.Text(value,"sha256"); release.Notes=Json.Text(value,"notes"); long bytes=Json.Number(value,"bytes");
        // The url must be exactly the fixed download address built from the version, so a document
        // can't point elsewhere; bytes is capped at 8388608 (8 MiB).
        Safety.Require(Json.Number(value,"schemaVersion")==1 && release.Sequence>=1 && bytes>=1 && bytes<=8388608 && Regex.IsMatch(release.Hash,"^[a-f0-9]{64}$") && release.Url=="https://updates.example/downloads/quavidor-torterio-import-"+release.Version+".zip","UPDATE_INVALID");
        // The cast can't overflow because of the cap above.
        release.Bytes=(int)bytes;
        Dictionary<string,object> listed=value["files"] as Dictionary<string,object>; Safety.Require(listed!=null && listed.Count>0,"UPDATE_INVALID");
        foreach(KeyValuePair<string,object> file in listed) {
            // Each name is split on / and every segment must be non-empty, not . or .., and free
            // of backslash and colon, so ../x, a//b and C:x are refused; the stamp name is
            // reserved because Matches treats that file on its own.
            Safety.Require(Array.TrueForAll(file.Key.Split('/'),part=>part!="" && part!="." && part!=".." && part.IndexOfAny(new[]{'\\',':'})<0) && !file.Key.Equals("torterio-install.json",StringComparison.OrdinalIgnoreCase) && file.Value is string && Regex.IsMatch((string)file.Value,"^[a-f0-9]{64}$"),"UPDATE_INVALID");
            release.files[file.Key]=(string)file.Value;
        }
        return release;
    }
    internal void Extract(byte[] zip,string dir){
        // Whole-archive size and digest are checked before the zip is opened.
        Safety.Require(zip.Length==Bytes && Safety.Sha(zip)==Hash,"UPDATE_INVALID");
        Dictionary<string,byte[]> contents=new Dictionary<string,byte[]>(StringComparer.Ordinal);
        using(ZipArchive archive=new ZipArchive(new MemoryStream(zip),ZipArchiveMode.Read)) foreach(ZipArchiveEntry entry in archive.Entries) {
            if(entry.FullName.EndsWith("/")) continue;
            // Each entry must be listed and may appear only once.
            string hash; Safety.Require(files.TryGetValue(entry.FullName,out hash) && !contents.ContainsKey(entry.FullName),"UPDATE_INVALID");
            using(Stream stream=entry.Open()) contents[entry.FullName]=Safety.ReadBounded(stream,8388608);
            Safety.Require(Safety.Sha(contents[entry.FullName])==hash,"UPDATE_INVALID");
        }
        // With the per-entry checks, this makes the archive's files exactly the listed set, and
        // nothing is written to dir until all of them pass.
        Safety.Require(contents.Count==files.Count,"UPDATE_INVALID");
        foreach(KeyValuePair<string,byte[]> file in contents) { string target=Path.Combine(dir,file.Key.Replace('/',Path.DirectorySeparatorChar)); Directory.CreateDirectory(Path.GetDirectoryName(target)); File.WriteAllBytes(target,file.Value); }
    }
    /// <summary>
    /// installed means the folder also holds the stamp file, whose id must equal the one in
    /// installation.json.
    /// </summary>
    internal bool Matches(string dir,bool installed,Paths paths){
        try {
            if(!Directory.Exists(dir)) return false; Safety.NoLinks(dir);
            // The trailing separator is normalised so Substring yields relative names like
            // js/background.js.
            string root=Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar; int count=0;
            foreach(string path in Directory.GetFiles(root,"*",SearchOption.AllDirectories)) {
                string name=path.Substring(root.Length).Replace(Path.DirectorySeparatorChar,'/'); byte[] bytes=Safety.LimitedFile(path,8388608); string hash; count++;
                if(installed && name=="torterio-install.json") { if(Paths.IdOf(bytes)!=paths.InstallationId()) return false; }
                else if(!files.TryGetValue(name,out hash) || Safety.Sha(bytes)!=hash) return false;
            }
            // Extra files already failed in the loop, so the count only has to rule out missing
            // ones; any exception, such as a link or an oversized file, counts as no match.
            return count==files.Count+(installed?1:0);
        } catch { return false; }
    }
}
}
