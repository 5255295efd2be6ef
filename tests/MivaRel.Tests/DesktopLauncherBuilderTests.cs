/*
 * Checks the desktop launcher builder against a throwaway folder tree instead of the real desktop.
 * The static constructor runs before either test touches the class. It points two environment
 * variables at folders under a fresh temp root, and both tests write their fake exe files there.
 * The first test checks that a studio counts as installed only while its mapped exe exists. The
 * second test seeds an installed-apps JSON map and a manifest, then compiles the name-sync agent
 * and looks up its path in the per-user Run registry key. It runs the agent on the manifest and
 * checks the renamed files and the reloaded map.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using MivaRel;
using Microsoft.Win32;
using Xunit;

namespace MivaRel.Tests
{
    public class DesktopLauncherBuilderTests
    {
        private static readonly string DesktopDir;

        // Gerçek masaüstü ve veri klasörü yerine geçici klasör
        static DesktopLauncherBuilderTests()
        {
            // The "N" format gives 32 hex digits with no hyphens, so each test run gets its own
            // root folder.
            string root = Path.Combine(Path.GetTempPath(), "MivaRelTests_" + Guid.NewGuid().ToString("N"));
            DesktopDir = Path.Combine(root, "Desktop");
            // These variables are process-wide, so every test in this process sees the same
            // temporary folders.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(root, "data"));
            Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", DesktopDir);
            Directory.CreateDirectory(DesktopDir);
        }

        [Fact]
        public void StudioIsInstalledOnlyWhileItsDesktopExeExists()
        {
            string exe = Path.Combine(DesktopDir, "Kurulu Stüdyo.exe");
            File.WriteAllText(exe, "exe");
            // The map goes from studio id to exe path, and id 8 is deliberately absent.
            var map = new System.Collections.Generic.Dictionary<int, string> { { 7, exe } };

            Assert.True(DesktopLauncherBuilder.IsStudioInstalledOnDesktop(7, map));
            File.Delete(exe);
            Assert.False(DesktopLauncherBuilder.IsStudioInstalledOnDesktop(7, map));
            // An id with no entry in the map counts as not installed.
            Assert.False(DesktopLauncherBuilder.IsStudioInstalledOnDesktop(8, map));
        }

        [Fact]
        public void CloudNameSyncAgentRenamesTheStudioWhoseNameChanged()
        {
            string oldExe = Path.Combine(DesktopDir, "Eski Ad.exe");
            string keptExe = Path.Combine(DesktopDir, "Sabit Ad.exe");
            File.WriteAllText(oldExe, "exe");
            File.WriteAllText(keptExe, "exe");
            Directory.CreateDirectory(DesktopLauncherBuilder.BaseRootDir);
            // Backslashes are doubled so Windows paths stay valid escapes inside the JSON strings.
            File.WriteAllText(Path.Combine(DesktopLauncherBuilder.BaseRootDir, "installed_desktop_apps.json"),
                "{\"11\":\"" + oldExe.Replace("\\", "\\\\") + "\",\"12\":\"" + keptExe.Replace("\\", "\\\\") + "\"}", Encoding.UTF8);
            // The manifest sits one level above the desktop folder, in the temp root.
            string manifest = Path.Combine(DesktopDir, "..", "manifest.json");
            File.WriteAllText(manifest, "{\"programs\":[{\"id\":11,\"name\":\"Yeni Ad\"},{\"id\":12,\"name\":\"Sabit Ad\"}]}", Encoding.UTF8);

            DesktopLauncherBuilder.EnsureCloudNameSyncAgentCompiled();
            string agentExe;
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            {
                // The Run value holds the path wrapped in quotes, so trimming them yields a path
                // Process.Start accepts.
                agentExe = ((string)run.GetValue("RenvorioCloudNameSync")).Trim('"');
            }
            // The agent receives the manifest as a file URI, and UseShellExecute false launches
            // the exe directly.
            using (var agent = Process.Start(new ProcessStartInfo(agentExe, new Uri(Path.GetFullPath(manifest)).AbsoluteUri) { UseShellExecute = false }))
            {
                // WaitForExit returns false once 60 seconds pass, which fails the test instead of
                // hanging it.
                Assert.True(agent.WaitForExit(60000));
            }

            string newExe = Path.Combine(DesktopDir, "Yeni Ad.exe");
            var map = DesktopLauncherBuilder.LoadInstalledMap();
            Assert.True(File.Exists(newExe));
            Assert.False(File.Exists(oldExe));
            // Id 11 moves from "Eski Ad" to "Yeni Ad" because the manifest renamed it, while id 12
            // keeps its name and path.
            Assert.Equal(newExe, map[11]);
            Assert.True(File.Exists(keptExe));
            Assert.Equal(keptExe, map[12]);
        }
    }
}
