/*
 * Tests PrologixLink against a Python process started from prologix.py, whose first output line
 * gives the port path that every link opens. PrologixAdapter is used as a class fixture, so xUnit
 * builds one process for all tests in PrologixTests and disposes it after the last one. Each test
 * receives only the port string. Tests open links to GPIB addresses on that port, send a line and
 * read one line back through Query, then close the links.
 */
using System;
using System.Diagnostics;
using System.IO;

using CL.Communication;
using CL.Protocols;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Starts the Prologix adapter stand-in for the tests and ends it.
    /// </summary>
    public sealed class PrologixAdapter : IDisposable
    {
        private readonly Process _process;

        public string Port { get; private set; }

        public PrologixAdapter()
        {
            var script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "prologix.py");
            _process = Process.Start(new ProcessStartInfo("python3", script) { UseShellExecute = false, RedirectStandardOutput = true });
            // Blocks until the process prints its first line; that line becomes Port, and Dispose
            // later deletes it as a file.
            Port = _process.StandardOutput.ReadLine();
        }

        public void Dispose()
        {
            // WaitForExit after Kill lets the process finish exiting before its port file is
            // removed.
            _process.Kill();
            _process.WaitForExit();
            File.Delete(Port);
        }
    }

    /// <summary>
    /// PrologixLinks to the stand-in adapter's instruments at GPIB addresses 5 and 22.
    /// </summary>
    public class PrologixTests : IClassFixture<PrologixAdapter>
    {
        private readonly string _port;

        public PrologixTests(PrologixAdapter adapter)
        {
            _port = adapter.Port;
        }

        /// <summary>
        /// Replies are read as one line, so a query that gets no answer ends only by the link's
        /// read timeout.
        /// </summary>
        private static string Query(PrologixLink link, string query)
        {
            link.WriteLine(query);
            return link.ReadLine();
        }

        [Fact]
        public void LinksShareOneAdapterAndOutliveEachOther()
        {
            // Both links share one port with different addresses; the second is opened only
            // through the channel, so opening and closing the channel must open and close that
            // link.
            var first = new PrologixLink(5, _port);
            var second = new PrologixLink(22, _port);
            var channel = new UsbHidGenericChannel(second);
            first.Open();
            channel.Open();
            Assert.True(channel.IsOpen);
            Assert.Contains("GPIB 5,", Query(first, Gpib.Id));
            Assert.Contains("GPIB 22,", Query(second, Gpib.Id));
            // Closing the first link must leave the second one working on the same port.
            first.Close();
            Assert.Contains("GPIB 22,", Query(second, Gpib.Id));
            channel.Close();
            Assert.False(channel.IsOpen);
        }

        [Fact]
        public void RefusesAddressOutsideRangeAndMissingPort()
        {
            // Addresses 0 and 31 are refused when the link is built, while a missing port is
            // reported only when Open is called.
            Assert.Throws<ArgumentException>(() => new PrologixLink(0, _port));
            Assert.Throws<ArgumentException>(() => new PrologixLink(31, _port));
            var error = Assert.Throws<Exception>(() => new PrologixLink(5, "/dev/ttyUSB-none").Open());
            Assert.Contains("doesn't exist", error.Message);
        }

        [Fact]
        public void UnansweredQueryTimesOut()
        {
            var link = new PrologixLink(22, _port);
            link.Open();
            // Set after Open; at 300 ms the unanswered MEAS? query fails quickly.
            link.ReadTimeout = 300;
            Assert.Throws<TimeoutException>(() => Query(link, "MEAS?"));
            link.Close();
        }

        [Fact]
        public void AutomaticReadGetsReplyWithoutAsking()
        {
            var link = new PrologixLink(22, _port);
            link.Open();
            link.AllowAutomaticRead(true);
            Assert.Contains("GPIB 22,", Query(link, Gpib.Id));
            link.AllowAutomaticRead(false);
            link.Close();
        }
    }
}
