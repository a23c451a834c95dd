using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// The program's paths are static, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MasterpieceSaver.Tests
{
    internal static class TestData
    {
        /// <summary>
        /// A new XDG_CONFIG_HOME for one test; the program's paths in this process point into it
        /// as they would in an exe started with it.
        /// </summary>
        public static string NewRoot()
        {
            string root = Path.Combine(Path.GetTempPath(), "mss-test-" + Guid.NewGuid().ToString("N"));
            Program.DataDir = Path.Combine(root, "MasterpieceSaver");
            Program.ImagesDir = Path.Combine(Program.DataDir, "images");
            Program.ArtJsonPath = Path.Combine(Program.DataDir, "art.json");
            Program.StatePath = Path.Combine(Program.DataDir, "state.json");
            Program.SettingsPath = Path.Combine(Program.DataDir, "settings.json");
            Program.TmpDir = Path.Combine(Program.DataDir, "tmp");
            Directory.CreateDirectory(Program.ImagesDir);
            return root;
        }

        /// <summary>
        /// Starts the built exe under mono as a user does, with its data in root and, when given,
        /// MET_API_BASE.
        /// </summary>
        public static Process StartExe(string root, string args, string metBase = null)
        {
            ProcessStartInfo psi = Mono("MasterpieceSaver.exe", args);
            psi.EnvironmentVariables["XDG_CONFIG_HOME"] = root;
            if (metBase != null) psi.EnvironmentVariables["MET_API_BASE"] = metBase;
            return Process.Start(psi);
        }

        /// <summary>Start info for an exe of the test's output folder, run under mono.</summary>
        public static ProcessStartInfo Mono(string exe, string args)
        {
            var psi = new ProcessStartInfo("mono",
                "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe) + "\" " + args);
            psi.UseShellExecute = false;
            return psi;
        }

        public static void RunExe(string root, string args, string metBase = null)
        {
            using (Process p = StartExe(root, args, metBase))
            {
                Assert.True(p.WaitForExit(60000), "exe did not end: " + args);
            }
        }

        /// <summary>Runs a tool such as xdotool and returns what it printed.</summary>
        public static string Tool(string file, string args)
        {
            var psi = new ProcessStartInfo(file, args);
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            using (Process p = Process.Start(psi))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output.Trim();
            }
        }
    }
}
