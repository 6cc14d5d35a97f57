using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace http_get.Tests
{
    // Runs the built http-get.exe under mono, as the README's start command does, against an
    // HttpListener on 127.0.0.1 that answers each request through Handler.
    public class ProgramTests : IDisposable
    {
        static readonly DateTime serverTime = new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        readonly HttpListener listener = new HttpListener();
        readonly String sFolder = Directory.CreateTempSubdirectory("http-get").FullName;
        readonly String sUrl;
        // where a download of sUrl lands in sFolder
        String sFile => Path.Combine(sFolder, "data.bin");
        Action<HttpListenerResponse, int> Handler;

        public ProgramTests()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            String sHost = "127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            sUrl = sHost + "data.bin";
            listener.Prefixes.Add("http://" + sHost);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        void Serve()
        {
            for (int requests = 1; listener.IsListening; requests++)
            {
                try
                {
                    var response = listener.GetContext().Response;
                    Handler(response, requests);
                    response.Close();
                }
                catch (Exception)
                {
                    // the program closes the first answer unread, and Dispose stops the listener
                }
            }
        }

        // answers with these bytes, their length and a Last-Modified time
        void Send(HttpListenerResponse response, Byte[] body, DateTime lastModified)
        {
            response.Headers["Last-Modified"] = lastModified.ToString("R");
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
        }

        (int, String) Run(String sWorkingFolder, params String[] args)
        {
            var start = new ProcessStartInfo("mono") { WorkingDirectory = sWorkingFolder, RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "../../../../src/bin/Debug/net48/http-get.exe"));
            foreach (String arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            start.Environment["MONO_IOMAP"] = "all";
            using (var process = Process.Start(start))
            {
                String output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(60000));
                return (process.ExitCode, output);
            }
        }

        static Byte[] Bytes(int count, int seed)
        {
            var bytes = new Byte[count];
            new Random(seed).NextBytes(bytes);
            return bytes;
        }

        public void Dispose()
        {
            listener.Close();
            Directory.Delete(sFolder, true);
        }

        [Fact]
        public void NoArgumentsPrintsUsage()
        {
            var (exitCode, output) = Run(sFolder);
            Assert.Equal(0, exitCode);
            Assert.Contains("format:http-get url [path]", output);
        }

        [Fact]
        public void DownloadsIntoGivenFolder()
        {
            Byte[] body = Bytes(200000, 1);
            Handler = (response, request) => Send(response, body, serverTime);
            var (exitCode, output) = Run("/", "http://" + sUrl, sFolder);
            Assert.Equal(2, exitCode);
            Assert.Equal(body, File.ReadAllBytes(sFile));
            Assert.Contains("data.bin New", output);
            Assert.Contains("[####################] 200000 bytes", output);
        }

        [Fact]
        public void UrlWithoutSchemeLandsInWorkingFolder()
        {
            Byte[] body = Bytes(1000, 2);
            Handler = (response, request) => Send(response, body, serverTime);
            // the query string is no part of the file name
            var (exitCode, output) = Run(sFolder, sUrl + "?v=2");
            Assert.Equal(2, exitCode);
            Assert.Contains("Source: http://" + sUrl + "?v=2", output);
            Assert.Equal(body, File.ReadAllBytes(sFile));
        }

        [Fact]
        public void SkipsUpToDateCopyUntilServerIsNewer()
        {
            Byte[] first = Bytes(1000, 3);
            Byte[] body = first;
            DateTime lastModified = serverTime;
            Handler = (response, request) => Send(response, body, lastModified);
            Assert.Equal(2, Run(sFolder, sUrl).Item1);

            body = Bytes(1000, 4);
            var (exitCode, output) = Run(sFolder, sUrl);
            Assert.Equal(1, exitCode);
            Assert.Contains("Local Version already up to date", output);
            Assert.Equal(first, File.ReadAllBytes(sFile));

            // later than the local copy, which is stamped no later than now
            lastModified = DateTime.UtcNow.AddDays(1);
            Assert.Equal(2, Run(sFolder, sUrl).Item1);
            Assert.Equal(body, File.ReadAllBytes(sFile));
        }

        [Fact]
        public void RefusesFileOfUnknownSize()
        {
            Handler = (response, request) =>
            {
                response.SendChunked = true;
                response.OutputStream.Write(Bytes(1000, 5), 0, 1000);
            };
            var (exitCode, output) = Run(sFolder, sUrl);
            Assert.Equal(1, exitCode);
            Assert.Contains("zero file size on server", output);
            Assert.False(File.Exists(sFile));
        }

        [Fact]
        public void ErrorsPrintTheirMessageAndExitZero()
        {
            Handler = (response, request) => response.StatusCode = 404;
            var (exitCode, output) = Run(sFolder, sUrl);
            Assert.Equal(0, exitCode);
            Assert.Contains("(404) Not Found", output);

            (exitCode, output) = Run(sFolder, "http://");
            Assert.Equal(0, exitCode);
            Assert.StartsWith("Error parsing file: ", output);

            (exitCode, output) = Run(sFolder, sUrl + "/");
            Assert.Equal(0, exitCode);
            Assert.Contains("no file name in url", output);
        }

        [Fact]
        public void ReportsBodyOfOtherSizeThanAnnounced()
        {
            // the first answer announces 1000 bytes, the body fetched after it has 500
            Handler = (response, request) => Send(response, Bytes(request == 1 ? 1000 : 500, 6), serverTime);
            var (exitCode, output) = Run(sFolder, sUrl);
            Assert.Equal(1, exitCode);
            Assert.Contains("*** Error file incorrect size ***", output);
        }
    }
}
