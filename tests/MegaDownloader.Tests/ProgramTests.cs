using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using SharpPcap;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MegaDownloader.Tests
{
    // Each test starts the built program with mono, as a user would, with a HOME of its own.
    public class ProgramTests : IDisposable
    {
        const string Get = "GET /video.flv HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n";
        /// <summary>
        /// "FLV" then bytes 0 to 255 repeating, 5003 bytes in all.
        /// </summary>
        static readonly byte[] Video = Encoding.ASCII.GetBytes("FLV").Concat(Enumerable.Range(0, 5000).Select(i => (byte)i)).ToArray();

        /// <summary>
        /// xUnit makes a new instance per test, so each test gets a fresh HOME, which Dispose
        /// deletes.
        /// </summary>
        readonly string mHome = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        readonly StringBuilder mOutput = new StringBuilder();
        Process mProcess;
        TcpListener mServer;

        string Folder { get { return Path.Combine(mHome, "MegaVideoDownloader"); } }

        string Output { get { lock (mOutput) return mOutput.ToString(); } }

        void Start(params string[] args)
        {
            // Run may be called several times in one test; each run's output starts empty.
            mOutput.Clear();
            var info = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MegaDownloader.exe") + " " + string.Join(" ", args));
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.EnvironmentVariables["HOME"] = mHome;
            mProcess = Process.Start(info);
            // Output lines arrive on another thread, hence the lock, here and in Output.
            mProcess.OutputDataReceived += (sender, e) => { lock (mOutput) mOutput.AppendLine(e.Data); };
            mProcess.BeginOutputReadLine();
        }

        string Run(params string[] args)
        {
            Start(args);
            // The overload without a timeout also waits until the redirected output has been read
            // to its end.
            mProcess.WaitForExit();
            return Output;
        }

        static bool WaitUntil(int seconds, Func<bool> done)
        {
            // Polls every 100 ms and gives false once the time is up.
            for (var end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(100))
                if (done())
                    return true;
            return false;
        }

        // Captures on the loopback device, with the test's own server on 127.0.0.1:port.
        void StartCapture(int port)
        {
            // If there is no lo device, -1 is passed and the wait below fails.
            Start(LivePcapDeviceList.Instance.Select(d => d.Name).ToList().IndexOf("lo").ToString());
            Assert.True(WaitUntil(30, () => Output.Contains("Capturing on lo")), Output);
            mServer = new TcpListener(IPAddress.Loopback, port);
            mServer.Start();
        }

        // One connection: each browser send and each server answer goes in a segment of its own.
        // Returns the browser's port.
        int Exchange(string[] sends, params byte[][] answers)
        {
            using (var browser = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                // Turning off Nagle keeps each Send from being merged with the next.
                browser.NoDelay = true;
                browser.Connect((IPEndPoint)mServer.LocalEndpoint);
                var buffer = new byte[65536];
                using (var server = mServer.AcceptSocket())
                {
                    server.NoDelay = true;
                    foreach (var send in sends)
                    {
                        browser.Send(Encoding.ASCII.GetBytes(send));
                        // Waiting for each send to arrive keeps two sends out of one segment.
                        server.Receive(buffer);
                    }
                    foreach (var answer in answers)
                    {
                        server.Send(answer);
                        Thread.Sleep(20);
                    }
                }
                // Reads until the server closes, so the whole answer has passed before the port is
                // returned.
                while (browser.Receive(buffer) > 0)
                {
                }
                return ((IPEndPoint)browser.LocalEndPoint).Port;
            }
        }

        static byte[] Head(string type, int bodyBytes)
        {
            // Content-Length is always the full 5003 bytes; bodyBytes only sets how much of the
            // body rides with the head.
            var head = "HTTP/1.1 200 OK\r\nContent-Type: " + type + "\r\nContent-Length: " + Video.Length + "\r\n\r\n";
            return Encoding.ASCII.GetBytes(head).Concat(Video.Take(bodyBytes)).ToArray();
        }

        // Repeats a download until the program has saved it whole, and returns the saved file.
        // The last five bytes come in a segment of their own: they too must reach the file at once.
        string Save(string type, int bodyBytesWithHead)
        {
            string file = null;
            // With 100 bytes in the head segment this is bytes 100 to 4997, 4898 bytes.
            var rest = Video.Skip(bodyBytesWithHead).Take(Video.Length - bodyBytesWithHead - 5).ToArray();
            // Each try is a new connection with a new browser port, so a missed attempt leaves no
            // name behind.
            Assert.True(WaitUntil(30, () =>
            {
                int port = Exchange(new[] { Get }, Head(type, bodyBytesWithHead), rest, Video.Skip(Video.Length - 5).ToArray());
                // The browser endpoint comes first in the name only while its port's first digit
                // is below 8, which ordinal order puts ahead of "80".
                file = Path.Combine(Folder, "127.0.0.1_" + port + "_127.0.0.1_80_tmp.flv");
                return WaitUntil(3, () => File.Exists(file) && new FileInfo(file).Length >= Video.Length);
            }), Output);
            return file;
        }

        [Fact]
        public void CaptureSavesFlvAnswersOnPort80()
        {
            StartCapture(80);
            string file = Save("video/x-flv", 0);
            Assert.Equal(Video, File.ReadAllBytes(file));
            Assert.True(WaitUntil(30, () => Output.Contains("Saving video " + Path.GetFileName(file))), Output);
            Assert.Equal(Video, File.ReadAllBytes(Save("video/x-flv", 100)));
            Assert.Equal(Video, File.ReadAllBytes(Save("video/flv", 100)));
            Assert.Equal(Video, File.ReadAllBytes(Save("video/flv", 0)));

            Exchange(new[] { Get }, Head("text/html", 0), Video);
            // More than ten packets without a request: the stream is ignored from then on.
            Exchange(Enumerable.Repeat("POST / HTTP/1.1\r\n", 12).Concat(new[] { Get }).ToArray(), Head("video/x-flv", 0), Video);
            Save("video/x-flv", 0); // the program has handled every packet before it
            // Four saved downloads plus the one above; the HTML answer and the stream after twelve
            // POSTs add no file.
            Assert.Equal(5, Directory.GetFiles(Folder).Length);

            // A server segment that comes twice, as a retransmission does, is saved once.
            using (var raw = new Socket(AddressFamily.InterNetwork, SocketType.Raw, ProtocolType.Tcp))
            {
                byte[] get = Encoding.ASCII.GetBytes(Get), head = Head("video/x-flv", 0);
                // The GET is 44 bytes and the head 68, so ack is 45 and the video starts at
                // sequence 1068.
                uint seq = 1000 + (uint)head.Length, ack = 1 + (uint)get.Length;
                Segment(raw, 20480, 80, 1, 1, get);
                Segment(raw, 80, 20480, 1000, ack, head);
                Segment(raw, 80, 20480, seq, ack, Video.Take(2500).ToArray());
                Segment(raw, 80, 20480, seq, ack, Video.Take(2500).ToArray());
                Segment(raw, 80, 20480, seq + 2500, ack, Video.Skip(2500).ToArray());
            }
            string resent = Path.Combine(Folder, "127.0.0.1_20480_127.0.0.1_80_tmp.flv");
            // The result is not checked here; the comparison below reports a short or missing
            // file.
            WaitUntil(10, () => File.Exists(resent) && new FileInfo(resent).Length >= Video.Length);
            Assert.Equal(Video, File.ReadAllBytes(resent));
        }

        // Sends one TCP segment (ACK and PSH set) from port to port on 127.0.0.1 through a raw socket.
        static void Segment(Socket raw, int from, int to, uint seq, uint ack, byte[] data)
        {
            // 0x50 is a 20-byte header and 0x18 sets ACK and PSH; the window is 0xffff, and the
            // checksum and urgent pointer are zero.
            var header = new byte[] { (byte)(from >> 8), (byte)from, (byte)(to >> 8), (byte)to }
                .Concat(BitConverter.GetBytes(IPAddress.HostToNetworkOrder((int)seq)))
                .Concat(BitConverter.GetBytes(IPAddress.HostToNetworkOrder((int)ack)))
                .Concat(new byte[] { 0x50, 0x18, 0xff, 0xff, 0, 0, 0, 0 });
            raw.SendTo(header.Concat(data).ToArray(), new IPEndPoint(IPAddress.Loopback, 0));
            // The pause keeps the segments apart and in order.
            Thread.Sleep(20);
        }

        [Fact]
        public void RtmpMetaDataIsFollowedOnPort1935()
        {
            StartCapture(1935);
            // 500 filler bytes, "onMetaData", then 700 more: 1210 bytes in one answer.
            var metaData = Encoding.ASCII.GetBytes(new string('x', 500) + "onMetaData" + new string('y', 700));
            Assert.True(WaitUntil(30, () =>
            {
                Exchange(new[] { "C0C1" }, metaData);
                return WaitUntil(3, () => Output.Contains("RTMP this seq="));
            }), Output);
        }

        [Fact]
        public void ListShowsNineVideosAPageNewestFirst()
        {
            Directory.CreateDirectory(Folder);
            // Written in order, so v01 is the oldest; file i holds i times 100000 bytes.
            for (int i = 1; i <= 11; i++)
                File.WriteAllBytes(Path.Combine(Folder, "v" + i.ToString("00") + ".flv"), new byte[i * 100000]);

            string first = Run("list");
            for (int i = 3; i <= 11; i++)
                Assert.Contains("v" + i.ToString("00") + ".flv  " + (i * 100000 / 1048576.0).ToString("0.00") + " MB", first);
            Assert.True(first.IndexOf("v11.flv") < first.IndexOf("v03.flv"));
            Assert.DoesNotContain("v02.flv", first);
            // Nothing follows "2", as there is no next page.
            Assert.Contains("Pages: 1 2" + Environment.NewLine, first);

            string second = Run("list", "2");
            Assert.Contains("v02.flv", second);
            Assert.Contains("v01.flv", second);
            Assert.DoesNotContain("v03.flv", second);
            Assert.Contains("No videos on page 3", Run("list", "3"));
        }

        [Fact]
        public void CleanDeletesOnlyTemporaryFiles()
        {
            Directory.CreateDirectory(Folder);
            foreach (var name in new[] { "a_tmp.flv", "b_tmp.txt", "c.flv" })
                File.WriteAllText(Path.Combine(Folder, name), "video");
            Assert.Contains("Temporary files deleted", Run("clean"));
            Assert.Equal(new[] { "c.flv" }, Directory.GetFiles(Folder).Select(Path.GetFileName));
        }

        [Fact]
        public void RegisterRefusesAWrongKey()
        {
            Assert.Contains("Invalid licence key", Run("register", "Alice", "0123456789abcdef0123456789abcdef"));
            Assert.Contains("Not registered", Run("register"));
        }

        [Fact]
        public void BadArgumentsAreRefused()
        {
            Assert.Contains("No capture device 99", Run("99"));
            // A missing device gives exit code 1.
            Assert.NotEqual(0, mProcess.ExitCode);
            // Page 0 is below the minimum of 1, so the usage text is shown.
            Assert.Contains("Usage:", Run("list", "0"));
        }

        public void Dispose()
        {
            if (mServer != null)
                mServer.Stop();
            // A capture keeps running until it is killed.
            if (!mProcess.HasExited)
                mProcess.Kill();
            mProcess.WaitForExit();
            if (Directory.Exists(mHome))
                Directory.Delete(mHome, true);
        }
    }
}
