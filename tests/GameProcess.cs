/*
 * Runs the example game as a separate dotnet process in a temporary folder of its own and lets a
 * test talk to it through its console. The output and error reader threads append lines to one
 * shared list under its lock and pulse it, and WaitFor, running on the test thread, waits on that
 * same monitor until a matching line comes. Mark, Ask and the from argument of WaitFor let a test
 * look only at lines written after a command. Dispose sends quit, kills the process tree if it is
 * still running after 5 s, and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace Tests
{
    /// <summary>One process of the built example: a game folder of its own, console lines in, log lines out.</summary>
    public sealed class GameProcess : IDisposable
    {
        /// <summary>
        /// From the test's bin/&lt;configuration&gt;/&lt;framework&gt; folder, four levels up is
        /// the repository root, and the parent folder's name picks the same configuration, so a
        /// Debug test build runs example/bin/Debug/net10.0/Example.dll.
        /// </summary>
        private static readonly string ExamplePath = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,
            "../../../../example/bin", new DirectoryInfo(AppContext.BaseDirectory).Parent.Name, "net10.0", "Example.dll"));

        private readonly Process _process;
        private readonly List<string> _lines = new List<string>();
        public readonly string Folder;
        public readonly string Name;

        /// <param name="config">Lines for the plug-in's .cfg, written before the start (e.g. "[Direct]", "Port = 4100").</param>
        public GameProcess(string steamDir, int id, string name, string[] config, params string[] args)
        {
            Name = name;
            // A fresh folder for each process keeps the config and files of the host and the guest
            // apart, since each one runs with its folder as working directory.
            Folder = Directory.CreateTempSubdirectory("coop-" + name + "-").FullName;
            if (config != null)
            {
                Directory.CreateDirectory(Path.Combine(Folder, "BepInEx", "config"));
                File.WriteAllLines(Path.Combine(Folder, "BepInEx", "config", "galderio.atomicrops.online.cfg"), config);
            }
            var psi = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = Folder,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            psi.ArgumentList.Add(ExamplePath);
            // The steam identity arguments always come first, and any extra flags from the caller
            // follow them.
            foreach (var a in new[] { "--steam-id", id.ToString(), "--steam-name", name, "--steam-dir", steamDir }.Concat(args))
                psi.ArgumentList.Add(a);
            _process = Process.Start(psi);
            // Both streams feed the same list, so lines from stdout and stderr are kept in the
            // order they arrive.
            _process.OutputDataReceived += (_, e) => Add(e.Data);
            _process.ErrorDataReceived += (_, e) => Add(e.Data);
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        private void Add(string line)
        {
            // The reader passes null once a stream ends, and that value is dropped so the list
            // holds only real lines.
            if (line == null) return;
            lock (_lines)
            {
                _lines.Add(line);
                // PulseAll wakes every thread blocked in WaitFor, and each one then checks the new
                // line.
                Monitor.PulseAll(_lines);
            }
        }

        /// <summary>How many lines have come so far; pass it to WaitFor to look only at what follows.</summary>
        public int Mark { get { lock (_lines) return _lines.Count; } }

        public void Send(string line)
        {
            _process.StandardInput.WriteLine(line);
            _process.StandardInput.Flush();
        }

        /// <summary>Waits for a line matching the pattern (from line <paramref name="from"/> on) and returns its match.</summary>
        public Match WaitFor(string pattern, int seconds = 60, int from = 0)
        {
            // The loop moves i forward from from. While line i does not exist yet, it waits on the
            // monitor for the time left (Monitor.Wait releases the lock so Add can append). It
            // throws when the deadline has passed, or when the process has exited and no line i
            // exists, and the message shows the last 40 lines.
            var regex = new Regex(pattern);
            var end = DateTime.UtcNow.AddSeconds(seconds);
            lock (_lines)
            {
                for (var i = from; ; i++)
                {
                    while (i >= _lines.Count)
                    {
                        var left = end - DateTime.UtcNow;
                        if (left <= TimeSpan.Zero || _process.HasExited && i >= _lines.Count)
                            throw new Xunit.Sdk.XunitException($"{Name}: nada com /{pattern}/ em {seconds} s. Últimas linhas:\n"
                                + string.Join("\n", _lines.Skip(Math.Max(0, _lines.Count - 40))));
                        Monitor.Wait(_lines, left);
                    }
                    var m = regex.Match(_lines[i]);
                    if (m.Success) return m;
                }
            }
        }

        /// <summary>Sends a line and waits for the answer that matches.</summary>
        public Match Ask(string line, string pattern, int seconds = 20)
        {
            // The mark is taken before sending, so a reply that comes back at once is still seen,
            // and matching lines from before the command are skipped.
            var mark = Mark;
            Send(line);
            return WaitFor(pattern, seconds, mark);
        }

        public bool Has(string pattern)
        {
            // Unlike WaitFor, this searches every line since the start and does not wait.
            lock (_lines) return _lines.Any(l => Regex.IsMatch(l, pattern));
        }

        public void Dispose()
        {
            try
            {
                // Exceptions are swallowed here, so a process that has already exited, or has
                // closed its input, still gets its folder removed.
                Send("quit");
                if (!_process.WaitForExit(5000)) _process.Kill(true);
            }
            catch (Exception) { }
            try { Directory.Delete(Folder, true); } catch (Exception) { }
        }
    }
}
