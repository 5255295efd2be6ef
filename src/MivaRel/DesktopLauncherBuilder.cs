/*
 * Compiles small Windows executables at runtime from C# source kept in string constants. One kind
 * is a desktop launcher for each installed studio, which opens that studio's index.html in the
 * default browser. The other is a single background agent. A JSON file under the local app-data
 * root maps each studio id to its launcher's full path. Building a launcher adds an entry, and
 * both the in-process sync and the compiled agent rename launchers whose cloud name has changed,
 * then rewrite that map. The agent is compiled once, with the manifest URL and the map path baked
 * into its source, and is registered to start at each sign-in of the current user.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.CSharp;
using Microsoft.Win32;

namespace MivaRel
{
    public static class DesktopLauncherBuilder
    {
        /// <summary>
        /// Value name under the per-user Run key; setting it again overwrites the one entry rather
        /// than adding a second.
        /// </summary>
        private const string AgentRunValueName = "RenvorioCloudNameSync";

        // Masaüstü uygulaması: çift tıklanınca stüdyonun index.html dosyasını varsayılan tarayıcıda açar (C# 5)
        private const string LauncherSource = @"
using System.Diagnostics;

static class RenvorioStudioLauncher
{
    static void Main()
    {
        Process.Start(new ProcessStartInfo(@""{INDEX_HTML}"") { UseShellExecute = true });
    }
}
";

        // Bulut isim senkron ajanı: bulutta adı değişen stüdyonun masaüstü uygulamasını yeniden adlandırır (C# 5)
        private const string AgentSource = @"
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

static class RenvorioCloudNameSync
{
    static void Main(string[] args)
    {
        string manifestUrl = args.Length > 0 ? args[0] : @""{MANIFEST_URL}"";
        string mapPath = @""{MAP_PATH}"";
        try
        {
            string json;
            WebRequest request = WebRequest.Create(manifestUrl);
            request.Timeout = 15000;
            using (WebResponse resp = request.GetResponse())
            using (StreamReader reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
            {
                json = reader.ReadToEnd();
            }

            JavaScriptSerializer ser = new JavaScriptSerializer { MaxJsonLength = 33554432 };
            Dictionary<string, object> root = (Dictionary<string, object>)ser.DeserializeObject(json);
            Dictionary<string, string> map = ser.Deserialize<Dictionary<string, string>>(File.ReadAllText(mapPath, Encoding.UTF8));
            bool changed = false;
            foreach (object o in (object[])root[""programs""])
            {
                Dictionary<string, object> p = (Dictionary<string, object>)o;
                string id = Convert.ToString(p[""id""]);
                string oldExe;
                if (!p.ContainsKey(""name"") || !map.TryGetValue(id, out oldExe) || !File.Exists(oldExe)) continue;
                string fileName = Convert.ToString(p[""name""]);
                foreach (char c in Path.GetInvalidFileNameChars()) fileName = fileName.Replace(c, '_');
                string newExe = Path.Combine(Path.GetDirectoryName(oldExe), fileName + "".exe"");
                if (newExe == oldExe) continue;
                try { File.Move(oldExe, newExe); } catch { continue; }
                map[id] = newExe;
                changed = true;
            }
            if (changed) File.WriteAllText(mapPath, ser.Serialize(map), Encoding.UTF8);
        }
        catch { }
    }
}
";

        /// <summary>
        /// Root folder for the id map and the agent executable; launchers themselves go to the
        /// desktop, not here.
        /// </summary>
        public static string BaseRootDir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RENVORIO"); }
        }

        private static string InstalledMapPath
        {
            get { return Path.Combine(BaseRootDir, "installed_desktop_apps.json"); }
        }

        private static string AgentExePath
        {
            get { return Path.Combine(BaseRootDir, "Agent", "RenvorioCloudNameSync.exe"); }
        }

        // Stüdyo id -> masaüstündeki .exe tam yolu
        public static Dictionary<int, string> LoadInstalledMap()
        {
            var map = new Dictionary<int, string>();
            try
            {
                // Keys are stored as strings, so they are converted back to int here. A missing,
                // unreadable or malformed file ends in the catch with an empty map; a non-numeric
                // key stops the loop, keeping only the entries added before it.
                var stored = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(File.ReadAllText(InstalledMapPath, Encoding.UTF8));
                foreach (var kv in stored) map[Convert.ToInt32(kv.Key)] = kv.Value;
            }
            catch { }
            return map;
        }

        private static void SaveInstalledMap(Dictionary<int, string> map)
        {
            var stored = new Dictionary<string, string>();
            // Reverse of the load step, so id 7 is written as key "7", the same string-keyed form
            // the agent reads back.
            foreach (var kv in map) stored[kv.Key.ToString()] = kv.Value;
            // Creates the root folder, since the map can be saved before anything else exists
            // there.
            Directory.CreateDirectory(BaseRootDir);
            File.WriteAllText(InstalledMapPath, new JavaScriptSerializer().Serialize(stored), Encoding.UTF8);
        }

        public static bool IsStudioInstalledOnDesktop(int id, Dictionary<int, string> map)
        {
            string exePath;
            // An entry whose file was deleted or moved by hand counts as not installed, so the
            // sync skips it.
            return map.TryGetValue(id, out exePath) && File.Exists(exePath);
        }

        public static void WriteStudioMetaJson(string path, int id, string name, string packageUrl)
        {
            var meta = new Dictionary<string, object> { { "id", id }, { "name", name }, { "package_url", packageUrl } };
            File.WriteAllText(path, new JavaScriptSerializer().Serialize(meta), Encoding.UTF8);
        }

        // Dosya adında bulunamayacak karakterler '_' ile değiştirilir
        private static string DesktopExeFileName(string name)
        {
            // Each invalid character is replaced separately, so "A/B:C" becomes "A_B_C.exe"; the
            // agent applies the same replacement, so both sides derive identical names.
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            return name + ".exe";
        }

        private static string Verbatim(string text)
        {
            // Doubles each quote so the text can sit inside an @"..." verbatim literal in
            // generated source, where a lone quote would end the string.
            return text.Replace("\"", "\"\"");
        }

        private static void CompileExe(string source, string exePath, string iconPath, params string[] references)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(exePath));
            // The winexe target gives a GUI-subsystem executable, so no console window appears
            // when it runs.
            var parameters = new CompilerParameters(references, exePath) { GenerateExecutable = true, CompilerOptions = "/target:winexe" };
            // The icon is optional; a null or missing path just builds without one.
            if (iconPath != null && File.Exists(iconPath)) parameters.CompilerOptions += " /win32icon:\"" + iconPath + "\"";
            using (var provider = new CSharpCodeProvider())
            {
                CompilerResults results = provider.CompileAssemblyFromSource(parameters, source);
                // Only a real error aborts: the first non-warning throws with the exe file name
                // and message, while warnings alone are ignored.
                if (results.Errors.HasErrors)
                {
                    foreach (CompilerError err in results.Errors)
                    {
                        if (!err.IsWarning) throw new InvalidOperationException(Path.GetFileName(exePath) + " derlenemedi: " + err.ErrorText);
                    }
                }
            }
        }

        public static string BuildNativeDesktopAppExe(ProgramItem p, string installDir, string iconPath)
        {
            string desktopDir = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            string exePath = Path.Combine(desktopDir, DesktopExeFileName(p.Name));
            // The index path is fixed in the launcher at compile time, so the launcher works only
            // while index.html stays at that path.
            string source = LauncherSource.Replace("{INDEX_HTML}", Verbatim(Path.Combine(installDir, "index.html")));
            CompileExe(source, exePath, iconPath, "System.dll");

            // The map is updated only after CompileExe returns, because it throws on a compile
            // error.
            var map = LoadInstalledMap();
            map[p.Id] = exePath;
            SaveInstalledMap(map);
            // Refreshed so the new launcher shows on the desktop.
            NativeShell.RefreshDesktop();
            return exePath;
        }

        public static void SyncInstalledDesktopNamesWithCloud(List<ProgramItem> programs)
        {
            var map = LoadInstalledMap();
            bool changed = false;
            foreach (ProgramItem p in programs)
            {
                if (!IsStudioInstalledOnDesktop(p.Id, map)) continue;
                string oldExe = map[p.Id];
                string newExe = Path.Combine(Path.GetDirectoryName(oldExe), DesktopExeFileName(p.Name));
                // A rename that fails, for example because the target already exists, keeps the
                // old path in the map and moves on to the next studio.
                if (newExe == oldExe) continue;
                try { File.Move(oldExe, newExe); } catch { continue; }
                map[p.Id] = newExe;
                changed = true;
            }
            // The map is saved and the desktop refreshed only when at least one rename succeeded.
            if (changed)
            {
                SaveInstalledMap(map);
                NativeShell.RefreshDesktop();
            }
        }

        public static void EnsureCloudNameSyncAgentCompiled()
        {
            string agentExe = AgentExePath;
            // This existence check is the only guard, so an agent that is already built is never
            // rebuilt or re-registered here, even if the manifest URL or map path changes.
            if (File.Exists(agentExe)) return;

            string source = AgentSource.Replace("{MANIFEST_URL}", Verbatim(InstallerApp.CLOUD_MANIFEST_URL)).Replace("{MAP_PATH}", Verbatim(InstalledMapPath));
            // System.Web.Extensions.dll is referenced for the agent's JavaScriptSerializer.
            CompileExe(source, agentExe, null, "System.dll", "System.Web.Extensions.dll");

            // Her oturum açılışında çalışsın
            using (RegistryKey run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            {
                // The path is quoted so a space in it doesn't split the command line. With no
                // arguments, the agent falls back to its baked-in manifest URL.
                run.SetValue(AgentRunValueName, "\"" + agentExe + "\"");
            }
        }
    }
}
