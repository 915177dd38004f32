using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Xml;
using MapPosView;

namespace MapPosView.Tests
{
    /// <summary>
    /// Runs MapPosView.exe as a child process from a temporary copy of its build output, with its own
    /// ini, so that closing (Environment.Exit) ends the child and not the test host.
    /// </summary>
    sealed class AppRun : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "mpv-" + Guid.NewGuid().ToString("N"));
        readonly StringBuilder output = new StringBuilder();
        Process process;

        public AppRun()
        {
            string build = Path.GetDirectoryName(typeof(frmMain).Assembly.Location);
            Directory.CreateDirectory(Path.Combine(Dir, "localset"));
            foreach (string file in Directory.GetFiles(build))
            {
                string name = Path.GetFileName(file);
                if (name.EndsWith(".dll") || name == "MapPosView.exe" || name.EndsWith(".html"))
                    File.Copy(file, Path.Combine(Dir, name));
            }
            File.Copy(Path.Combine(build, "localset", "csgvmap.html"), Path.Combine(Dir, "localset", "csgvmap.html"));
            File.Copy(Path.Combine(build, "MapPosViewIni.xml"), IniPath);
        }

        public string IniPath => Path.Combine(Dir, "MapPosViewIni.xml");

        public string Output { get { lock (output) return output.ToString(); } }

        /// <summary>Sets the ini element at the path (e.g. "SeikaPath", "Location/Top"), making it if missing.</summary>
        public AppRun Ini(string path, string value)
        {
            var doc = new XmlDocument();
            doc.Load(IniPath);
            XmlNode node = doc.DocumentElement;
            foreach (string name in path.Split('/'))
                node = node.SelectSingleNode(name) ?? node.AppendChild(doc.CreateElement(name));
            node.InnerText = value;
            doc.Save(IniPath);
            return this;
        }

        public AppRun Start()
        {
            bool mono = Type.GetType("Mono.Runtime") != null;
            string exe = Path.Combine(Dir, "MapPosView.exe");
            var info = new ProcessStartInfo(mono ? "mono" : exe, mono ? "\"" + exe + "\"" : "")
            {
                WorkingDirectory = Dir,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            process = new Process { StartInfo = info };
            process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
            process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return this;
        }

        /// <summary>Waits up to the given seconds for the condition; true when it holds.</summary>
        public bool WaitFor(Func<bool> condition, int seconds = 60)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed.TotalSeconds > seconds) return false;
                Thread.Sleep(200);
            }
            return true;
        }

        public void Dispose()
        {
            try { if (process != null && !process.HasExited) process.Kill(); } catch (InvalidOperationException) { }
            process?.WaitForExit(10000);
            try { Directory.Delete(Dir, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
