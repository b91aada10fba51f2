/*
 * Helpers for the serial tests: a polling wait with a timeout, a byte-sequence search, and a
 * terminal that drives the A end through a file stream and stty.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    static class Wait
    {
        /// <summary>
        /// Waits for a condition, failing after a generous bound
        /// </summary>
        public static void Until(Func<bool> condition, string what)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // Polls every 20 ms, and once 60 seconds have passed the assert fails with the
            // description.
            while (!condition())
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(60), "timed out waiting for " + what);
                Thread.Sleep(20);
            }
        }

        public static bool Contains(byte[] data, byte[] part)
        {
            // Tries each start offset where part still fits; for data {1,2,3} and part {2,3} the
            // match is found at i = 1. An empty part matches at offset 0.
            for (int i = 0; i + part.Length <= data.Length; i++)
            {
                int j = 0;
                while (j < part.Length && data[i + j] == part[j])
                {
                    j++;
                }
                if (j == part.Length)
                {
                    return true;
                }
            }
            return false;
        }
    }
}

namespace Tests
{
    /// <summary>
    /// A terminal program on the A end of a com0com pair: it opens the pty and sets its termios
    /// with stty
    /// </summary>
    class Terminal : IDisposable
    {
        readonly string path;
        public readonly FileStream Stream;

        public Terminal(string path)
        {
            this.path = path;
            // A buffer size of 1 turns off FileStream buffering, so bytes go straight to the pty.
            Stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
        }

        public void Set(string settings)
        {
            using (Process stty = Process.Start(new ProcessStartInfo("stty", "-F " + path + " " + settings) { UseShellExecute = false }))
            {
                stty.WaitForExit();
                Assert.Equal(0, stty.ExitCode);
            }
        }

        public void Write(byte[] data)
        {
            Stream.Write(data, 0, data.Length);
            Stream.Flush();
        }

        public byte[] Read(int count)
        {
            byte[] data = new byte[count];
            // Read may return fewer bytes than asked, so the loop continues until count bytes have
            // arrived.
            for (int done = 0; done < count;)
            {
                done += Stream.Read(data, done, count - done);
            }
            return data;
        }

        public void Dispose()
        {
            Stream.Dispose();
        }
    }
}
