/*
 * Holds the installer's entry point and two display helpers that the item model uses. Main sets
 * TLS 1.2 and tries to add TLS 1.3, then raises the per-host connection limit and scans the
 * arguments. Two flags only store paths in static fields. A headless-test flag ends startup early
 * and returns the verification's own exit code. Otherwise Main runs the WPF window and returns 0,
 * and any startup exception shows a message box and returns 1. The headless path reads an embedded
 * manifest, finds one program by id, writes a stub page into a per-studio folder and prints the
 * path of the executable built from it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Media;

namespace MivaRel
{
    public static class InstallerApp
    {
        public const string CLOUD_MANIFEST_URL = "https://cloud-installer.example/RENVORIO_CLOUD_INSTALLER_MANIFEST.json";

        // Görsel doğrulama için kullanılan komut-satırı bayrakları
        public static string SelfTestPreviewScreenshotPath = null;
        /// <summary>
        /// Both stay null when their flag is absent or has no following value.
        /// </summary>
        public static string SelfTestLiveDownloadShotPath = null;

        /// <summary>
        /// Every call parses the string and returns a new brush, frozen so it is immutable and
        /// usable from any thread. An unparseable string throws.
        /// </summary>
        public static SolidColorBrush BrushFromHex(string hex)
        {
            var c = (Color)ColorConverter.ConvertFromString(hex);
            var b = new SolidColorBrush(c);
            b.Freeze();
            return b;
        }

        /// <summary>
        /// Uses binary thresholds: 1572864 gives "1.50 MB" and 2048 gives "2 KB". Anything below
        /// 1024, including negative values, is printed as whole bytes.
        /// </summary>
        public static string FormatBytes(long b)
        {
            if (b >= 1024L * 1024)
            {
                return string.Format("{0:0.00} MB", (double)b / (1024 * 1024));
            }
            if (b >= 1024L)
            {
                return string.Format("{0:0} KB", (double)b / 1024);
            }
            return b + " B";
        }

        /// <summary>
        /// WPF windows require a single-threaded apartment on the startup thread.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            try
            {
                // Güvenli TLS
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                // If adding TLS 1.3 throws, TLS 1.2 alone stays in effect.
                try { ServicePointManager.SecurityProtocol = ServicePointManager.SecurityProtocol | SecurityProtocolType.Tls13; } catch { }
                ServicePointManager.DefaultConnectionLimit = 16;

                // Görsel self-test argümanları
                if (args != null)
                {
                    for (int i = 0; i < args.Length; i++)
                    {
                        // A flag with no following argument is ignored. The value argument is not
                        // skipped, so the loop also checks it as a flag.
                        if (args[i] == "--screenshot" && i + 1 < args.Length) SelfTestPreviewScreenshotPath = args[i + 1];
                        else if (args[i] == "--download-shot" && i + 1 < args.Length) SelfTestLiveDownloadShotPath = args[i + 1];
                        else if (args[i] == "--headless-install-test" && i + 1 < args.Length)
                        {
                            // A non-numeric id throws here, and the outer catch then reports it
                            // and returns 1.
                            int testStudioId = Convert.ToInt32(args[i + 1]);
                            return RunHeadlessInstallAndSyncVerification(testStudioId);
                        }
                    }
                }

                var app = new Application();
                var win = new InstallerWindow();
                // Blocks until the window closes.
                app.Run(win);
                return 0;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Kurulum yöneticisi başlatılırken bir hata oluştu:\n" + ex.Message, "RENVORIO", MessageBoxButton.OK, MessageBoxImage.Error);
                return 1;
            }
        }

        /// <summary>
        /// Exit codes are 0 if the built executable exists, 2 if no manifest entry has the id, and
        /// 3 otherwise. Exceptions propagate to Main's catch.
        /// </summary>
        private static int RunHeadlessInstallAndSyncVerification(int testStudioId)
        {
            string jsonText;
            // A missing resource yields a null stream, which makes the reader constructor throw.
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("EmbeddedFallbackManifest.json"))
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            {
                jsonText = reader.ReadToEnd();
            }

            // Raises the JSON limit to 32 MiB.
            var serializer = new JavaScriptSerializer { MaxJsonLength = 33554432 };
            var obj = serializer.DeserializeObject(jsonText) as Dictionary<string, object>;
            var programsArr = obj["programs"] as object[];

            ProgramItem testProgram = null;
            foreach (var pobj in programsArr)
            {
                var pdict = pobj as Dictionary<string, object>;
                int id = Convert.ToInt32(pdict["id"]);
                if (id == testStudioId)
                {
                    // Only these keys are read. A missing one throws KeyNotFoundException.
                    testProgram = new ProgramItem
                    {
                        Id = id,
                        Name = Convert.ToString(pdict["name"]),
                        Version = Convert.ToString(pdict["version"]),
                        PackageUrl = Convert.ToString(pdict["package_url"]),
                        IconIcoUrl = Convert.ToString(pdict["icon_ico_url"]),
                        IconPngUrl = Convert.ToString(pdict["icon_png_url"]),
                        SizeBytes = Convert.ToInt64(pdict["size_bytes"])
                    };
                    break;
                }
            }
            if (testProgram == null) return 2;

            string installDir = Path.Combine(DesktopLauncherBuilder.BaseRootDir, "Studios", "Studio_" + testProgram.Id);
            Directory.CreateDirectory(installDir);
            // Overwrites any existing page with a fixed placeholder.
            File.WriteAllText(Path.Combine(installDir, "index.html"), "<html><head><title>Test</title></head><body>OK</body></html>", Encoding.UTF8);
            string iconPath = Path.Combine(installDir, "app.ico");
            // Called before the build step that follows.
            DesktopLauncherBuilder.EnsureCloudNameSyncAgentCompiled();
            string desktopExe = DesktopLauncherBuilder.BuildNativeDesktopAppExe(testProgram, installDir, iconPath);
            Console.WriteLine("BUILT_DESKTOP_EXE=" + desktopExe);
            return File.Exists(desktopExe) ? 0 : 3;
        }
    }
}
