/*
 * Launches the example program as its own dotnet process, pointed at a given folder, and drives it
 * by writing lines to its standard input while both standard output and standard error collect
 * into one shared buffer. Server picks a free loopback port and waits for the host banner; Client
 * starts another process in a fresh folder against that port and waits until it reports joining.
 * Say returns the buffer length from before the line was sent, so WaitFor and Ask only search text
 * printed after it. Quit sends "quit" and waits for the exit; Dispose kills whatever is still
 * running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace BRATAVIK.Idavoll.Tests
{
    /// <summary>One run of the start (the example) as its own process, typed into and read.</summary>
    internal sealed class Host : IDisposable
    {
        private readonly Process _p;
        /// <summary>
        /// Both output streams append here from their reader callbacks, so every read and write
        /// takes the lock on this builder.
        /// </summary>
        private readonly StringBuilder _out = new StringBuilder();
        /// <summary>
        /// Set only by Server; Client passes it to each joining process.
        /// </summary>
        internal string Port;

        internal static string NewDir()
        {
            // A fresh GUID gives each run its own empty folder, so separate runs do not share
            // config or state files.
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "idavoll-" + Guid.NewGuid().ToString("N"))).FullName;
        }

        internal Host(string dir, params string[] args)
        {
            // Redirected input lets Say type lines; the two redirected outputs feed the handler
            // below.
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Example.dll"));
            foreach (string a in args) psi.ArgumentList.Add(a);
            // --dir goes after the caller's arguments, so it is always the last pair on the
            // command line.
            psi.ArgumentList.Add("--dir");
            psi.ArgumentList.Add(dir);
            _p = Process.Start(psi);
            // One handler serves both streams, so their lines interleave in arrival order; a null
            // Data marks the end of a stream and adds nothing.
            DataReceivedEventHandler keep = (s, e) => { if (e.Data != null) lock (_out) _out.AppendLine(e.Data); };
            _p.OutputDataReceived += keep;
            _p.ErrorDataReceived += keep;
            // Reading starts only after the handler is attached, so no early line arrives with
            // nothing to receive it.
            _p.BeginOutputReadLine();
            _p.BeginErrorReadLine();
        }

        private static string FreePort()
        {
            // Port 0 lets the system choose an unused loopback port, which is read back and then
            // released for the example to bind.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            string port = ((IPEndPoint)l.LocalEndpoint).Port.ToString();
            l.Stop();
            return port;
        }

        internal static Host Server(string dir, params string[] extra)
        {
            string port = FreePort();
            var h = new Host(dir, Concat(new[] { "server", "--port", port }, extra)) { Port = port };
            // Mark 0 searches the whole output, because the banner can print before any line is
            // typed.
            h.WaitFor("Host lines", 0);
            return h;
        }

        internal Host Client(string id, params string[] extra)
        {
            // The id doubles as the player name; each client gets its own new folder.
            var c = new Host(NewDir(), Concat(new[] { "client", "--port", Port, "--id", id, "--name", id }, extra));
            c.WaitFor("Joined the server", 0);
            return c;
        }

        /// <summary>A whole run: the lines, then quit; everything it printed.</summary>
        internal static string Run(string dir, string[] args, params string[] lines)
        {
            using (var h = new Host(dir, Concat(args, new[] { "--port", FreePort() })))
            {
                foreach (string l in lines) h.Say(l);
                return h.Quit();
            }
        }

        private static string[] Concat(string[] a, string[] b)
        {
            var all = new string[a.Length + b.Length];
            a.CopyTo(all, 0);
            b.CopyTo(all, a.Length);
            return all;
        }

        internal string Output { get { lock (_out) return _out.ToString(); } }

        /// <summary>
        /// The mark is taken before writing, so any answer to this line lands after it; text
        /// printed in between for other reasons also counts.
        /// </summary>
        internal int Say(string line)
        {
            int mark = Output.Length;
            _p.StandardInput.WriteLine(line);
            _p.StandardInput.Flush();
            return mark;
        }

        /// <summary>What was printed from the mark on, once it holds the text.</summary>
        internal string WaitFor(string text, int mark, int seconds = 30)
        {
            // Polls every 50 ms; on timeout Assert.Fail throws with the whole output, so the null
            // return is never reached.
            for (var sw = Stopwatch.StartNew(); sw.Elapsed.TotalSeconds < seconds; Thread.Sleep(50))
            {
                string o = Output.Substring(mark);
                if (o.Contains(text)) return o;
            }
            Assert.Fail("'" + text + "' never came. Output:\n" + Output);
            return null;
        }

        internal string Ask(string line, string expect) { return WaitFor(expect, Say(line)); }

        /// <summary>Types the line once a second until its answer holds the text (for state another process sends).</summary>
        internal string Until(string line, string expect)
        {
            // Retypes the line for up to 30 seconds, because each answer shows state at the moment
            // it is typed and an early one can still show the old state.
            for (int i = 0; i < 30; i++)
            {
                int mark = Say(line);
                Thread.Sleep(1000);
                if (Output.Substring(mark).Contains(expect)) return Output.Substring(mark);
            }
            // With zero seconds the loop body never runs, so this only fails the test with the
            // full output.
            return WaitFor(expect, 0, 0);
        }

        internal string Quit()
        {
            Say("quit");
            Assert.True(_p.WaitForExit(60000), "the start did not quit. Output:\n" + Output);
            // The untimed WaitForExit also waits for the asynchronous readers to reach end of
            // stream, so Output holds the last lines.
            _p.WaitForExit();
            return Output;
        }

        public void Dispose()
        {
            // Kill(true) takes the whole process tree, for a run that never quit, as after a
            // failed assertion.
            if (!_p.HasExited) _p.Kill(true);
            _p.Dispose();
        }
    }
}
