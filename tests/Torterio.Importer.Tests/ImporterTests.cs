/*
 * Drives the importer end to end: each test gets a fresh data folder, installs from the embedded
 * resources, then talks to a Session, the installer executable or the installed host process, and
 * checks reply codes and files on disk. Publish writes a zip and its release document into the
 * update server's downloads folder, so checkUpdate and applyUpdate see it as the latest release. A
 * reply is a dictionary holding either an error with a code or a result; Code and Value read it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization=true)]

namespace Torterio.Importer {
// One at a time: each test points XDG_DATA_HOME (Mono's LocalApplicationData) at a new folder; they share the registry
// and the update stand-in's downloads/ (README: the test command starts stubs/update-server.sh first).
public class ImporterTests {
    /// <summary>
    /// The origin argument the installed host accepts.
    /// </summary>
    static readonly string Origin="chrome-extension://"+ReleaseConfig.ExtensionId+"/";
    static readonly string Downloads=Path.Combine(Repo(),"stubs","run","www","downloads");
    /// <summary>
    /// Climbs from the test binary's folder to the first folder that holds stubs/update-server.sh.
    /// </summary>
    static string Repo(){ string dir=AppDomain.CurrentDomain.BaseDirectory; while(!File.Exists(Path.Combine(dir,"stubs","update-server.sh"))) dir=Path.GetDirectoryName(dir); return dir; }
    /// <summary>
    /// A new random temp folder is set as XDG_DATA_HOME before Paths is built, because Paths reads
    /// the folder in its field initializer.
    /// </summary>
    static Paths Fresh(){ string dir=Path.Combine(Path.GetTempPath(),"torterio-test-"+Guid.NewGuid().ToString("N")); Directory.CreateDirectory(dir); Environment.SetEnvironmentVariable("XDG_DATA_HOME",dir); return new Paths(); }
    static string Install(Paths paths){ return Installation.Install(paths,Installation.Resource("release-envelope.json"),Installation.Resource("plugin.zip"),Installation.Resource("host.exe")); }
    static Paths Installed(){ Paths paths=Fresh(); Install(paths); return paths; }
    static Session Open(Paths paths){ return new Session(new Updater(paths)); }
    /// <summary>
    /// Request id is 1; installationId defaults to the real one from installation.json, and a test
    /// can pass another value to provoke a mismatch.
    /// </summary>
    static object Ask(Session session,string action,string id=null){ return session.Handle(new Dictionary<string,object>{{"id",1},{"action",action},{"installationId",id??session.Updater.Paths.InstallationId()}}); }
    static string Code(object reply){ var fields=(Dictionary<string,object>)reply; return fields.ContainsKey("error")?(string)((Dictionary<string,object>)fields["error"])["code"]:"ok"; }
    static object Value(object reply,string key){ Assert.Equal("ok",Code(reply)); return ((Dictionary<string,object>)((Dictionary<string,object>)reply)["result"])[key]; }
    /// <summary>
    /// A frame is a 4-byte length in machine byte order from BitConverter, then the body.
    /// </summary>
    static byte[] Frame(byte[] body){ return BitConverter.GetBytes(body.Length).Concat(body).ToArray(); }
    static Dictionary<string,object> ReadReply(Stream stream){ byte[] length=new byte[4]; Protocol.ReadExact(stream,length,4,false); byte[] body=new byte[BitConverter.ToInt32(length,0)]; Protocol.ReadExact(stream,body,body.Length,false); return Json.Read(body); }
    static Process Start(string exe,string argument){ return Process.Start(new ProcessStartInfo("mono","\""+exe+"\" "+argument){UseShellExecute=false,RedirectStandardInput=true,RedirectStandardOutput=true}); }
    /// <summary>
    /// Closing stdin ends the process's input; it then gets up to 60 s to exit.
    /// </summary>
    static int Exit(Process process){ process.StandardInput.Close(); Assert.True(process.WaitForExit(60000)); return process.ExitCode; }
    static string Receipt(Paths paths){ return (string)Json.Read(File.ReadAllBytes(paths.S("install-receipt.json")))["pluginVersion"]; }
    // A release as the server publishes it: the zip (with one more, unlisted file when asked) and its document, in the stand-in's downloads/.
    static byte[] Publish(string version,long sequence,string helperVersion="1.0.1",string unlisted=null){
        // The script's text is the version, so a test can tell which release is unpacked.
        var files=new Dictionary<string,byte[]>{{"manifest.json",Encoding.UTF8.GetBytes("{\"manifest_version\":3,\"version\":\""+version+"\"}")},{"js/background.js",Encoding.UTF8.GetBytes("// "+version)}};
        var stream=new MemoryStream(); string name="quavidor-torterio-import-"+version+".zip";
        // leaveOpen keeps the MemoryStream readable after disposing the archive writes its
        // directory.
        using(var zip=new ZipArchive(stream,ZipArchiveMode.Create,true)) foreach(var file in unlisted==null?files:files.Concat(new[]{new KeyValuePair<string,byte[]>(unlisted,new byte[]{1})})) using(Stream entry=zip.CreateEntry(file.Key).Open()) entry.Write(file.Value,0,file.Value.Length);
        byte[] data=stream.ToArray(); File.WriteAllBytes(Path.Combine(Downloads,name),data);
        // Hashes cover only the listed files, so an unlisted entry makes Extract fail; the url
        // follows the exact pattern Release.Parse demands.
        byte[] document=Json.Write(new Dictionary<string,object>{{"schemaVersion",1},{"sequence",sequence},{"version",version},{"helperVersion",helperVersion},{"url","https://updates.example/downloads/"+name},{"bytes",data.Length},{"sha256",Safety.Sha(data)},{"notes","更新 "+version},{"files",files.ToDictionary(file=>file.Key,file=>(object)Safety.Sha(file.Value))}});
        // The same bytes become the served update document and are returned so a test can plant
        // them as highwater.json.
        File.WriteAllBytes(Path.Combine(Downloads,"quavidor-torterio-import-update.json"),document); return document;
    }

    [Fact] public void SilentInstallInstallsExtensionHostAndRegistration(){
        // Clears keys left by earlier tests, since the registry is shared.
        Paths paths=Fresh(); foreach(string key in Installation.Registries) Registry.CurrentUser.DeleteSubKeyTree(key,false);
        string installer=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"TorterioImporter.exe"), host=Path.Combine(paths.Host,"Torterio.Importer.Host-1.0.1.exe");
        // --install exits 0, writes a receipt for plugin 1.0.0 and puts the host under a name
        // carrying its version.
        Assert.Equal(0,Exit(Start(installer,"--install"))); Assert.Equal("1.0.0",Receipt(paths));
        Assert.True(File.Exists(Path.Combine(paths.Extension,"manifest.json")) && File.Exists(Path.Combine(paths.Extension,"torterio-install.json")) && File.Exists(host));
        // The host manifest points at the host exe, and each registry key's default value points
        // at the manifest.
        Assert.Equal(host,Json.Text(Json.Read(File.ReadAllBytes(Installation.HostManifest(paths))),"path"));
        foreach(string key in Installation.Registries) using(RegistryKey value=Registry.CurrentUser.OpenSubKey(key)) Assert.Equal(Installation.HostManifest(paths),value.GetValue(""));
        // A second --install still exits 0 and keeps 1.0.0; --repair is expected to exit 2.
        Assert.Equal(0,Exit(Start(installer,"--install"))); Assert.Equal("1.0.0",Receipt(paths));
        Assert.Equal(2,Exit(Start(installer,"--repair")));
    }

    [Fact] public void WindowInstallButtonInstallsAndShowsVersion(){
        Paths paths=Fresh(); string text=null;
        // WinForms needs an STA thread; the loop pumps messages while UseWaitCursor is set, up to
        // 600 × 100 ms = 60 s.
        Thread thread=new Thread(delegate() { using(InstallerForm form=new InstallerForm()) {
            form.Show(); form.Controls.OfType<Button>().First(button=>button.Text=="安装 / 修复助手").PerformClick();
            for(int wait=0;wait<600 && form.UseWaitCursor;wait++) { Application.DoEvents(); Thread.Sleep(100); }
            text=form.Controls.OfType<TextBox>().Single().Text; } });
        thread.SetApartmentState(ApartmentState.STA); thread.Start(); thread.Join();
        Assert.StartsWith("安装完成 · 插件版本 1.0.0",text); Assert.Contains(paths.Extension,text); Assert.True(File.Exists(Path.Combine(paths.Extension,"torterio-install.json")));
    }

    [Fact] public void UnregisterDisablesHostUnlessAnotherManifestIsRegistered(){
        Paths paths=Installed();
        // A manifest that isn't the installer's own, under the second key, must make Unregister
        // refuse rather than delete it.
        using(RegistryKey key=Registry.CurrentUser.CreateSubKey(Installation.Registries[1])) key.SetValue("",Path.Combine(Path.GetTempPath(),"other.json"));
        Assert.Equal("INSTALLATION_INVALID",Assert.Throws<UpdateException>(()=>Installation.Unregister(paths)).Code);
        // Reinstalling restores the installer's registration; Unregister then removes every key
        // and writes host-disabled.json, after which getState answers HELPER_DISABLED.
        Install(paths); Installation.Unregister(paths);
        Assert.True(File.Exists(paths.S("host-disabled.json"))); foreach(string key in Installation.Registries) Assert.Null(Registry.CurrentUser.OpenSubKey(key));
        Assert.Equal("HELPER_DISABLED",Code(Ask(Open(paths),"getState")));
    }

    [Fact] public void InstalledHostAnswersFramesAndChecksHowItIsStarted(){
        Paths paths=Installed(); string host=Path.Combine(paths.Host,"Torterio.Importer.Host-1.0.1.exe");
        Process process=Start(host,Origin); Stream input=process.StandardInput.BaseStream;
        // Two frames go in one write: a non-JSON body that must get BAD_REQUEST, then a getState
        // with a string id, so the host has to keep serving after a bad frame.
        byte[] frames=Frame(Encoding.UTF8.GetBytes("not json")).Concat(Frame(Json.Write(new Dictionary<string,object>{{"id","a"},{"action","getState"},{"installationId",paths.InstallationId()}}))).ToArray();
        input.Write(frames,0,frames.Length); input.Flush();
        Assert.Equal("BAD_REQUEST",Code(ReadReply(process.StandardOutput.BaseStream))); Assert.Equal("1.0.0",Value(ReadReply(process.StandardOutput.BaseStream),"pluginVersion"));
        Assert.Equal(0,Exit(process));
        // Any other origin makes the host exit with 2, and a copy run from outside the install
        // folder exits with 1.
        Assert.Equal(2,Exit(Start(host,"chrome-extension://EXTENSION_ID/")));
        string copy=Path.Combine(Path.GetTempPath(),Guid.NewGuid().ToString("N")+".exe"); File.Copy(host,copy); Assert.Equal(1,Exit(Start(copy,Origin)));
    }

    [Fact] public void ImportLeaseBlocksUpdatesAndRequestsAreChecked(){
        Paths paths=Installed(); Session session=Open(paths);
        Assert.Equal(true,Value(Ask(session,"beginImport"),"ending")); Assert.Equal(true,Value(Ask(session,"getState"),"importBusy"));
        // While the lease is held, applyUpdate fails from this session and from a new one, so the
        // lease isn't tied to one session.
        Assert.Equal("IMPORT_BUSY",Code(Ask(session,"applyUpdate"))); Assert.Equal("IMPORT_BUSY",Code(Ask(Open(paths),"applyUpdate")));
        Ask(session,"endImport"); Assert.Equal(false,Value(Ask(session,"getState"),"importBusy"));
        // Holding the exclusive lock makes the session's shared lock fail, so getState answers
        // UPDATE_BUSY.
        using(paths.Lock(true)) Assert.Equal("UPDATE_BUSY",Code(Ask(session,"getState")));
        // A well-formed id that isn't this installation's gives UNMANAGED_INSTALL; a missing or
        // extra key gives BAD_REQUEST.
        Assert.Equal("UNMANAGED_INSTALL",Code(Ask(session,"getState",new string('a',32))));
        Assert.Equal("BAD_REQUEST",Code(session.Handle(new Dictionary<string,object>{{"id",1},{"action","getState"}})));
        Assert.Equal("BAD_REQUEST",Code(session.Handle(new Dictionary<string,object>{{"id",1},{"action","getState"},{"installationId",paths.InstallationId()},{"extra",1}})));
    }

    [Fact] public void CheckAndApplyUpdateThenInstallerKeepsIt(){
        // Version 1.1.0 with sequence 2 is newer than the installed 1.0.0.
        Paths paths=Installed(); Session session=Open(paths); Publish("1.1.0",2);
        object check=Ask(session,"checkUpdate"); Assert.Equal(true,Value(check,"available")); Assert.Equal("1.1.0",Value(check,"latestVersion")); Assert.Equal("更新 1.1.0",Value(check,"notes"));
        object apply=Ask(session,"applyUpdate"); Assert.Equal(true,Value(apply,"applied")); Assert.Equal(true,Value(apply,"reloadRequired"));
        Assert.Equal("// 1.1.0",File.ReadAllText(Path.Combine(paths.Extension,"js","background.js")));
        // Both records hold the new document, and no staging folder or transaction.json is left
        // over.
        foreach(string name in new[]{"current-release.json","highwater.json"}) Assert.Equal("1.1.0",Json.Read(File.ReadAllBytes(paths.S(name)))["version"]);
        Assert.False(Directory.Exists(paths.Next) || Directory.Exists(paths.Backup) || File.Exists(paths.S("transaction.json")));
        // A second apply finds nothing newer, and reinstalling keeps 1.1.0 instead of going back
        // to the bundled 1.0.0.
        Assert.Equal(false,Value(Ask(session,"applyUpdate"),"applied"));
        Assert.Equal("1.1.0",Install(paths));
    }

    [Fact] public void OlderOrReplacedReleasesAreRollbackBlocked(){
        Paths paths=Installed(); Session session=Open(paths);
        // A lower version with a higher sequence and the installed version and sequence again are
        // both refused.
        Publish("0.9.0",2); Assert.Equal("ROLLBACK_BLOCKED",Code(Ask(session,"checkUpdate")));
        Publish("1.0.0",1); Assert.Equal("ROLLBACK_BLOCKED",Code(Ask(session,"checkUpdate")));
        // highwater.json is set to a 1.2.0 document at sequence 3, so 1.1.0 at sequence 2 is
        // refused even though it is newer than the installed release.
        File.WriteAllBytes(paths.S("highwater.json"),Publish("1.2.0",3)); Publish("1.1.0",2); Assert.Equal("ROLLBACK_BLOCKED",Code(Ask(session,"applyUpdate")));
    }

    [Fact] public void DamagedReleasesAreRefusedAndKeepTheInstalledOne(){
        Paths paths=Installed(); Session session=Open(paths); string zip=Path.Combine(Downloads,"quavidor-torterio-import-1.1.0.zip");
        // The three damaged cases are an appended byte (size mismatch), a flipped bit mid-file
        // (digest mismatch) and an unlisted extra entry; each is refused and 1.0.0 stays
        // installed.
        Publish("1.1.0",2); File.AppendAllText(zip,"x"); Assert.Equal("UPDATE_INVALID",Code(Ask(session,"applyUpdate")));
        Publish("1.1.0",2); byte[] bytes=File.ReadAllBytes(zip); bytes[bytes.Length/2]^=1; File.WriteAllBytes(zip,bytes); Assert.Equal("UPDATE_INVALID",Code(Ask(session,"applyUpdate")));
        Publish("1.1.0",2,unlisted:"extra.js"); Assert.Equal("UPDATE_INVALID",Code(Ask(session,"applyUpdate")));
        Assert.Equal("1.0.0",Value(Ask(session,"getState"),"pluginVersion"));
        Publish("1.1.0",2,"1.0.2"); Assert.Equal("HELPER_UPDATE_REQUIRED",Code(Ask(session,"checkUpdate")));
    }

    [Fact] public void RecoverRestoresAnUpdateInterruptedBetweenTheMoves(){
        Paths paths=Installed(); byte[] document=Publish("1.1.0",2);
        // Rebuilds the state after the current extension was moved to backup but before next was
        // moved in: next unpacked, previous-release.json copied, highwater advanced and
        // transaction.json present.
        Release.Parse(document).Extract(File.ReadAllBytes(Path.Combine(Downloads,"quavidor-torterio-import-1.1.0.zip")),paths.Next);
        File.Copy(paths.S("current-release.json"),paths.S("previous-release.json")); File.WriteAllBytes(paths.S("highwater.json"),document); File.WriteAllText(paths.S("transaction.json"),"{\"schemaVersion\":1}");
        Directory.Move(paths.Extension,paths.Backup);
        // Recover must bring back 1.0.0 and clear next, backup and transaction.json.
        new Updater(paths).Recover();
        Assert.Equal("1.0.0",Value(Ask(Open(paths),"getState"),"pluginVersion"));
        Assert.False(Directory.Exists(paths.Next) || Directory.Exists(paths.Backup) || File.Exists(paths.S("transaction.json")));
    }

    [Fact] public void ChangedExtensionFileIsRefusedUntilInstallerRepairsIt(){
        Paths paths=Installed(); Session session=Open(paths);
        // One appended space changes the manifest's hash.
        File.AppendAllText(Path.Combine(paths.Extension,"manifest.json")," ");
        Assert.Equal("INSTALLATION_INVALID",Code(Ask(session,"getState")));
        // Reinstalling restores the file, and the same session then succeeds.
        Assert.Equal("1.0.0",Install(paths)); Assert.Equal("1.0.0",Value(Ask(session,"getState"),"pluginVersion"));
    }

    [Fact] public void ReleaseDocumentRefusesUnsafeFilesAndForeignUrls(){
        string envelope=Encoding.UTF8.GetString(Installation.Resource("release-envelope.json"));
        // The three edits are a name escaping the folder, the reserved stamp name, and a url whose
        // version no longer matches the document's version.
        foreach(string[] change in new[]{new[]{"\"manifest.json\"","\"../manifest.json\""},new[]{"\"manifest.json\"","\"torterio-install.json\""},new[]{"import-1.0.0.zip","import-1.0.1.zip"}})
            Assert.Equal("UPDATE_INVALID",Assert.Throws<UpdateException>(()=>Release.Parse(Encoding.UTF8.GetBytes(envelope.Replace(change[0],change[1])))).Code);
    }
}
}
