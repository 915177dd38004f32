using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Xml;
using NUnit.Framework;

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
        DateTime started;

        public AppRun()
        {
            string build = Path.GetDirectoryName(typeof(frmMain).Assembly.Location);
            Directory.CreateDirectory(Path.Combine(Dir, "localset"));
            foreach (string file in Directory.GetFiles(build))
                File.Copy(file, Path.Combine(Dir, Path.GetFileName(file)));
            File.Copy(Path.Combine(build, "localset", "csgvmap.html"), Path.Combine(Dir, "localset", "csgvmap.html"));
        }

        public string IniPath => Path.Combine(Dir, "MapPosViewIni.xml");

        public string Output { get { lock (output) return output.ToString(); } }

        /// <summary>MapViewPosLog.txt beside the exe, "" while it is missing.</summary>
        public string Log => File.Exists(Path.Combine(Dir, "MapViewPosLog.txt")) ? File.ReadAllText(Path.Combine(Dir, "MapViewPosLog.txt")) : "";

        /// <summary>True once the form has closed: FormClosing writes the window position back into the ini.</summary>
        public bool Closed => File.GetLastWriteTimeUtc(IniPath) > started;

        /// <summary>Copies a deliverable kept under Deliverables/ to the target folder, its index changed by the edit.</summary>
        public static string CopyDeliverable(string name, string target, Func<string, string> edit = null)
        {
            string source = Path.Combine(TestContext.CurrentContext.TestDirectory, "Deliverables", name);
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                string copy = target + file.Substring(source.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                string text = File.ReadAllText(file);
                File.WriteAllText(copy, edit != null && file.Contains("INDEX_") ? edit(text) : text);
            }
            return target;
        }

        public string Deliverable(string name, Func<string, string> edit = null) => CopyDeliverable(name, Path.Combine(Dir, name), edit);

        public bool Exited(int seconds) => process.WaitForExit(seconds * 1000);

        public int Count(string text) => Output.Split(new[] { text }, StringSplitOptions.None).Length - 1;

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
            bool mono = System.Type.GetType("Mono.Runtime") != null;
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
            started = DateTime.UtcNow;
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

        public static string Xdo(string args)
        {
            var info = new ProcessStartInfo("xdotool", args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var xdo = Process.Start(info))
            {
                string text = xdo.StandardOutput.ReadToEnd();
                xdo.WaitForExit();
                return text.Trim();
            }
        }

        /// <summary>The id of the visible window (form, dialog or control) with this text, or null after the wait.</summary>
        public string Window(string text, int seconds = 30)
        {
            string found = null;
            WaitFor(() =>
            {
                foreach (string id in Xdo("search --onlyvisible --name .").Split('\n'))
                    if (id != "" && Xdo("getwindowname " + id) == text) found = id;
                return found != null;
            }, seconds);
            return found;
        }

        /// <summary>Clicks the button, or the window, with this text.</summary>
        public void Click(string text)
        {
            string id = Window(text);
            Assert.That(id, Is.Not.Null, "no window " + text + "\n" + Output);
            Xdo("mousemove --window " + id + " 5 5 click 1");
        }

        /// <summary>Types the text and Return into the window with this title.</summary>
        public void Type(string title, string text)
        {
            string id = Window(title);
            Assert.That(id, Is.Not.Null, "no window " + title + "\n" + Output);
            Xdo("mousemove --window " + id + " 5 5 type --delay 10 \"" + text + "\"");
            Xdo("key Return");
        }

        public void Dispose()
        {
            try { if (process != null && !process.HasExited) process.Kill(); } catch (InvalidOperationException) { }
            process?.WaitForExit(10000);
            try { Directory.Delete(Dir, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
