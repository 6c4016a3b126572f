using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace FeiTi.Win
{
    /// <summary>sing-box 子进程：启动、停止、收日志。</summary>
    public class CoreRunner
    {
        public static string CoreExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "core", "sing-box.exe");

        /// <summary>A line of the core's output, raised on a reader thread.</summary>
        public event Action<string> LogLine;
        /// <summary>Raised only when the core ends without Stop; the argument says why.</summary>
        public event Action<string> Exited;

        private readonly Queue<string> recent = new Queue<string>();
        private Process proc;
        private int errors;

        public bool Running { get { var p = proc; try { return p != null && !p.HasExited; } catch { return false; } } }
        public int ErrorCount { get { return errors; } }
        public string RecentLog { get { lock (recent) return string.Join("\n", recent); } }

        /// <summary>
        /// A Win32Exception from Process.Start (file blocked or missing) goes to the caller.
        /// </summary>
        public void Start(string configPath, string workDir)
        {
            Stop();
            var p = new Process
            {
                StartInfo = new ProcessStartInfo(CoreExe, "run -c \"" + configPath + "\" -D \"" + workDir + "\"")
                {
                    UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden,
                    RedirectStandardOutput = true, RedirectStandardError = true,
                    WorkingDirectory = Path.GetDirectoryName(CoreExe)
                },
                EnableRaisingEvents = true
            };
            p.OutputDataReceived += (s, e) => Add(e.Data);
            p.ErrorDataReceived += (s, e) => Add(e.Data);
            p.Exited += (s, e) =>
            {
                // 主动 Stop 的不算；等输出读完，原因里才有最后的日志
                if (p != proc) return;
                try { p.WaitForExit(); } catch { }
                if (p != proc) return;
                proc = null;
                string code; try { code = p.ExitCode.ToString(); } catch { code = "?"; }
                Exited?.Invoke("exit code " + code);
            };
            proc = p;
            try { p.Start(); }
            catch { proc = null; throw; }
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
        }

        private void Add(string line)
        {
            if (line == null) return;
            lock (recent)
            {
                recent.Enqueue(line);
                while (recent.Count > 300) recent.Dequeue();
            }
            if (line.Contains("ERROR") || line.Contains("FATAL")) errors++;
            LogLine?.Invoke(line);
        }

        public void Stop()
        {
            var p = proc;
            proc = null;
            if (p == null) return;
            try { if (!p.HasExited) { p.Kill(); p.WaitForExit(3000); } } catch { }
            try { p.Dispose(); } catch { }
        }
    }
}
