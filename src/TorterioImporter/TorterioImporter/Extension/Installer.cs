/*
 * Runs a Windows Forms installer, or with a single "--install" argument installs silently, for a
 * browser extension and its native helper. Both paths call Installation.Install with three
 * embedded resources, an envelope, a plugin archive and a host executable, and get back the plugin
 * version string. The form runs that call on a background task and turns each kind of failure into
 * a diagnostic code in its message box. The command-line path writes an install receipt after a
 * successful install and reports the outcome only through its exit code.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Diagnostics;
using System.Windows.Forms;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security.Cryptography.X509Certificates;
using System.Drawing;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using Microsoft.Win32;

namespace Torterio.Importer {
 /// <summary>
 /// Fixed release settings; of these, only HelperVersion is read here, in the receipt written by
 /// the silent install.
 /// </summary>
 static class ReleaseConfig {
  internal const string ExtensionId = "gbmnieiielajkkgedckfickamcknokao";
  internal const string ManifestKey = "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAs+3bQQvlp7WaVE+GJuOI+/bJ6Tmv8To8YR7UepEySoVrWRyQ4Vzpo8m3nWQ/fP3KUvo51JV/5w/EMMF9mWvbOBkK/GYlsh2Af7YkxSbmx1dHcrlJoe3/VWwpnisRxT5nMeOPFJ4Pqgdu2pcZ+nju5XgJ2Rmn4kTejgj4RPAzHHpVTb6kOyFcWoCwz0pZm+oEztV89dCuX6SsKtzVp2ArozalD0+bSYnCJ0zwJQxu/HRyh5Skl9NbwfChTPFjJBeRh5Zr5KiEGI38yW7YaF+Y2FV4dvU7fHpru+wFJs9kAWOLRULphKraZIvfBOPU06waAviWvrKQSH5lnJuG9cJuLwIDAQAB";
  internal const string SigningPublicXml = "<RSAKeyValue><Modulus>un4G2oE6/wJtLuuGdEuLyNgKmNlAcPIbbmN6oXzDUEqFLLqseciHwhas5bOi4kJTte9bLO+2Jtxc0l0GBFNABrPVYoLhKXIkdnpIz/MX0iTUqPwV/yTHCIlfiy0gKPeIpyrWhIf5K5o5dQ3TSL/RuGWHIlD+kmV2JMLFTS99JzuL+hCCjeUgzj1ZhF+9kfCNVKSjSG5fjD9OLr1PFB3upes8OW8WWvA8M+ocFAgpL0hRa9J19AA9uYcdhZ7ySFqjlELONlR38PCpzY3nb/gQT+yndvnXIPQ6OKNauv5GQ3JIoYvVRKn/Ws5AKbt3wSoe38PSLVLuHtMlYkSYcgMglO6qow2GocTI6R3HMjUEyGRMXEizFeU7B/b2yLphIM6QfiBCh/5zBWWTLF0OItAjIqNu4T3WCGMalES+UK7quynXrEyGqLIWnYdyVeuyMQ3SrfwwEi7H/shDj3u2defW/3VEGo2c3jUnA6TgABK7IOTikEOykp1He3y8VhBwQNMB</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
  internal const string NativeHost = "com.torterio.importer";
  internal const string UpdateUrl = "https://updates.example/downloads/extension-import-update.json";
  internal const string HelperVersion = "1.0.1";
 }

 sealed class InstallerForm : Form {
  readonly Button install = new Button();
  readonly Button folder = new Button();
  readonly Button uninstall = new Button();
  readonly TextBox message = new TextBox();
  readonly Paths paths = new Paths();
  internal InstallerForm() {
   Text="映序浏览器插件 · 本机更新助手"; ClientSize=new Size(670,420); FormBorderStyle=FormBorderStyle.FixedDialog;
   MaximizeBox=false; StartPosition=FormStartPosition.CenterScreen; Font=new Font("Microsoft YaHei UI",10);
   var title=new Label{Text="安装一次，后续插件版本在线更新",Font=new Font(Font.FontFamily,16,FontStyle.Bold),AutoSize=true,Location=new Point(28,24)};
   var note=new Label{Text="适用于 Windows 10 / 11 的 Chrome 和 Edge。\r\n本助手只更新映序浏览器插件；安装后仍需首次加载插件目录。",AutoSize=true,Location=new Point(30,70)};
   message.Multiline=true; message.ReadOnly=true; message.ScrollBars=ScrollBars.Vertical; message.Location=new Point(30,126); message.Size=new Size(610,188);
   message.Text="安装步骤：\r\n1. 点击下方“安装 / 修复助手”。\r\n2. 打开 chrome://extensions 或 edge://extensions，开启开发者模式。\r\n3. 点击“加载已解压的扩展”，选择助手安装的 extension 文件夹。\r\n4. 停用原先手动解压的旧版，连接本人映序账户。\r\n\r\n后续更新完成会自动重载；正在导入时等待导入结束。助手本身的升级仍通过安装器完成。";
   install.Text="安装 / 修复助手"; install.Location=new Point(30,338); install.Size=new Size(190,42); install.Click+=InstallClick;
   // Enabled only if the extension directory already exists when the form is built.
   folder.Text="打开插件文件夹"; folder.Location=new Point(235,338); folder.Size=new Size(180,42); folder.Enabled=Directory.Exists(paths.Extension);
   // Any exception, whether from Safety.NoLinks or from starting Explorer, shows the same "install
   // first" prompt.
   folder.Click+=delegate { try { Safety.NoLinks(paths.Extension); Process.Start("explorer.exe", paths.Extension); } catch { MessageBox.Show(this,"请先完成安装。","映序"); } };
   uninstall.Text="卸载本机助手"; uninstall.Location=new Point(430,338); uninstall.Size=new Size(180,42); uninstall.Click+=UninstallClick;
   Controls.AddRange(new Control[]{title,note,message,install,folder,uninstall});
  }
  async void InstallClick(object sender, EventArgs args) {
   // UseWaitCursor also serves as the busy flag that OnFormClosing checks, so it must be set
   // before the await.
   install.Enabled=uninstall.Enabled=false; UseWaitCursor=true; folder.Enabled=false;
   message.Text="正在校验并修复插件；如需下载新版，请稍候。\r\n修复会保留浏览器内的账户绑定。";
   // The await resumes on the UI thread, so the message and folder button can be updated directly;
   // the version string returned by Install is shown to the user.
   try { string v=await System.Threading.Tasks.Task.Factory.StartNew<string>(delegate { return Installation.Install(paths, Installation.Resource("release-envelope.json"), Installation.Resource("plugin.zip"), Installation.Resource("host.exe")); }); message.Text="安装完成 · 插件版本 "+v+"\r\n\r\n插件目录：\r\n"+paths.Extension+"\r\n\r\n首次使用：在 Chrome / Edge 的扩展管理页开启开发者模式，加载上面的 extension 目录；停用旧版并重新连接本人映序账户。\r\n\r\n已使用本助手的用户，原有绑定和在线更新后的较新版本均保留。"; folder.Enabled=true; }
   catch(UpdateException e) { message.Text=Session.Message(e.Code)+"\r\n诊断代码："+e.Code; }
    catch(UnauthorizedAccessException) { message.Text="安装目录被占用或写入受限。请关闭浏览器，并检查安全软件是否拦截安装器后重试。\r\n诊断代码：INSTALL_ACCESS"; }
    catch(IOException) { message.Text="插件文件正在被其他程序占用。请关闭 Chrome / Edge 后重试。\r\n诊断代码：INSTALL_FILE_BUSY"; }
    catch { message.Text="安装暂未完成，已有账户配置会保留。请重新下载最新版助手后重试。\r\n诊断代码：INSTALL_ERROR"; } finally { UseWaitCursor=false; install.Enabled=true; uninstall.Enabled=true; folder.Enabled=Directory.Exists(paths.Extension); }
  }
  /// <summary>
  /// Closing is refused while an install is running; the flag is cleared only in InstallClick's
  /// finally block.
  /// </summary>
  protected override void OnFormClosing(FormClosingEventArgs e){ if(UseWaitCursor) e.Cancel=true; base.OnFormClosing(e); }
  void UninstallClick(object sender, EventArgs args) {
   if(MessageBox.Show(this,"卸载本机助手并停止自动更新？插件文件和浏览器内的账户绑定会保留。","映序",MessageBoxButtons.OKCancel,MessageBoxIcon.Question)!=DialogResult.OK) return;
    // Any failure from Unregister gets the same advice to close Chrome and Edge and retry.
    try { Installation.Unregister(paths); message.Text="本机助手已卸载。插件文件和浏览器内的账户配置已保留；需要时可重新安装助手。"; } catch { message.Text="请关闭 Chrome 和 Edge 后再次卸载；插件文件和账户配置仍保留。"; }
  }
 }
 static class Installer {
  /// <summary>
  /// STAThread is required for Windows Forms. Exit codes are 2 for any argument list other than
  /// exactly "--install", 1 for any exception during install or receipt writing, and 0 otherwise.
  /// </summary>
  [STAThread] static int Main(string[] args){
   if(args.Length>0){
    if(args.Length!=1 || args[0]!="--install") return 2; Paths paths=new Paths();
    // Only this command-line path writes install-receipt.json to the path returned by paths.S. The
    // receipt records the plugin version returned by Install and ReleaseConfig.HelperVersion.
    try { string version=Installation.Install(paths, Installation.Resource("release-envelope.json"), Installation.Resource("plugin.zip"), Installation.Resource("host.exe")); Safety.AtomicWrite(paths.S("install-receipt.json"), Json.Write(new { version=1, secretFree=true, pluginVersion=version, helperVersion=ReleaseConfig.HelperVersion })); return 0; } catch { return 1; }
   } Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); Application.Run(new InstallerForm()); return 0;
  }
 }
}
