/*
 * The constructor writes the data file and starts socat, then waits up to five seconds for the
 * link to appear. Stop kills socat and deletes the link, and Start makes it again, so a test can
 * drop and restore the instrument. Dispose stops socat if it is still running and removes the data
 * file.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace FenveNor.Tests
{
    /// <summary>
    /// A simulated instrument from stubs/ behind socat on a pseudo-terminal, answering from a data
    /// file written by the test.
    /// </summary>
    internal sealed class Simulator : IDisposable
    {
        public readonly string Link;
        public readonly string DataFile;
        private readonly string script;
        private Process socat;

        public Simulator(string script, string link, string data)
        {
            this.script = Path.Combine(ProgramRun.Repository, "stubs", script);
            Link = link;
            // Named from the link's file name, e.g. a link /tmp/ttyA gives ttyA.txt under Root.
            DataFile = Path.Combine(ProgramRun.Root, Path.GetFileName(link) + ".txt");
            File.WriteAllText(DataFile, data);
            Start();
        }

        public void Start()
        {
            socat = Process.Start(new ProcessStartInfo("socat", "PTY,link=" + Link + ",raw,echo=0 EXEC:\"python3 " + script + " " + DataFile + "\"") { UseShellExecute = false });
            Assert.True(ProgramRun.WaitFor(() => File.Exists(Link), 5000), "socat made no " + Link);
        }

        public void Stop()
        {
            socat.Kill();
            socat.WaitForExit();
            File.Delete(Link);
        }

        public void Dispose()
        {
            if (!socat.HasExited)
                Stop();
            File.Delete(DataFile);
        }
    }
}
