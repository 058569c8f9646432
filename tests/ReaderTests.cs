/*
 * Runs the built program under mono as a separate process and talks to it over TCP on ports 8181
 * and 843, as a web page and a Flash player would. ProgramFixture starts one process for the whole
 * test class, passes the paths of its card, finger and camera files in environment variables, and
 * gathers its standard output. Client queues every incoming text packet on a background task, from
 * which Call picks the reply with its id and Next picks a push by api name. Each test subscribes
 * to a role, drops an input file with Put, and then waits for the push or for the program to take
 * the file away.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace TALVOTOR.Reader.Tests
{
    /// <summary>
    /// Starts the built program once, as its users do, in a temporary folder that feeds the device stand-ins
    /// </summary>
    public class ProgramFixture : IDisposable
    {
        private readonly Process process;
        private readonly StringBuilder output = new StringBuilder();
        /// <summary>
        /// A new GUID gives each fixture its own folder, and Dispose deletes the folder with
        /// everything in it.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public string Card { get { return Path.Combine(this.Folder, "card.txt"); } }

        public string Finger { get { return Path.Combine(this.Folder, "finger.raw"); } }

        public string Output { get { lock (this.output) { return this.output.ToString(); } } }

        public ProgramFixture()
        {
            // The camera file is red on its left half and blue on its right, so a mirrored frame
            // shows blue on the left.
            var camera = Path.Combine(Directory.CreateDirectory(this.Folder).FullName, "camera.png");
            using (var image = new Bitmap(640, 480))
            using (var graphics = Graphics.FromImage(image))
            {
                graphics.Clear(Color.Blue);
                graphics.FillRectangle(Brushes.Red, 0, 0, 320, 480);
                image.Save(camera);
            }

            var start = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TALVOTOR.Reader.exe")) { WorkingDirectory = this.Folder, UseShellExecute = false, RedirectStandardOutput = true };
            start.EnvironmentVariables["TERMB_CARD"] = this.Card;
            start.EnvironmentVariables["BIOVO_IMAGE"] = this.Finger;
            start.EnvironmentVariables["CAMERA_IMAGE"] = camera;
            this.process = Process.Start(start);
            // The handler is added before BeginOutputReadLine starts the asynchronous reads, so no
            // early line is missed.
            this.process.OutputDataReceived += (sender, e) => { lock (this.output) { this.output.AppendLine(e.Data); } };
            this.process.BeginOutputReadLine();
            // Waits up to 30 seconds for the line the Topshelf host prints once the service's
            // Start has returned.
            Wait(() => this.Output.Contains("is running"), 30);
        }

        /// <summary>
        /// Polls every 50 milliseconds and checks once more after the deadline, so a condition that
        /// turns true at the last moment still counts; on timeout it returns false instead of
        /// throwing.
        /// </summary>
        public static bool Wait(Func<bool> condition, double seconds)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (condition() == false && DateTime.Now < until)
            {
                Thread.Sleep(50);
            }
            return condition();
        }

        // writes the file whole at once, as a device would see it appear
        public static void Put(string path, byte[] bytes)
        {
            // The rename keeps a reader that polls for path from seeing a half-written file.
            // File.Move throws if path already exists, so a test must wait until the program has
            // taken the previous file before putting another.
            File.WriteAllBytes(path + ".part", bytes);
            File.Move(path + ".part", path);
        }

        public void Dispose()
        {
            this.process.Kill();
            this.process.WaitForExit();
            Directory.Delete(this.Folder, true);
        }
    }

    /// <summary>
    /// A page's WebSocket connection to the program
    /// </summary>
    public class Client : IDisposable
    {
        private readonly ClientWebSocket socket = new ClientWebSocket();
        private readonly BlockingCollection<JObject> packets = new BlockingCollection<JObject>();
        /// <summary>
        /// Ids start at 1 because Next reads id 0 as a request for a push, not for a reply.
        /// </summary>
        private int lastId;

        public Client()
        {
            this.socket.ConnectAsync(new Uri("ws://127.0.0.1:8181/"), CancellationToken.None).Wait();
            // Frames are gathered until a message ends. Only text messages are parsed and queued,
            // and the loop stops once the socket is no longer open.
            Task.Run(async () =>
            {
                var buffer = new byte[65536];
                var message = new MemoryStream();
                while (this.socket.State == WebSocketState.Open)
                {
                    var result = await this.socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    message.Write(buffer, 0, result.Count);
                    if (result.EndOfMessage && result.MessageType == WebSocketMessageType.Text)
                    {
                        this.packets.Add(JObject.Parse(Encoding.UTF8.GetString(message.ToArray())));
                        message.SetLength(0);
                    }
                }
            });
        }

        public JObject Call(string api, params object[] body)
        {
            var id = ++this.lastId;
            var packet = new JObject { { "api", api }, { "id", id }, { "state", true }, { "fromClient", true }, { "body", JArray.FromObject(body) } };
            this.socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(packet.ToString())), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
            return this.Next(api, 10, id);
        }

        // the next push of the api within the timeout, else null; or, given its id, the reply to a call
        public JObject Next(string api, double seconds, int id = 0)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            JObject packet;
            // Each TryTake waits only for the time that is left. Packets that don't match are
            // taken and dropped, so a push that arrives while another api is awaited is lost to
            // later calls.
            while (this.packets.TryTake(out packet, until > DateTime.Now ? until - DateTime.Now : TimeSpan.Zero))
            {
                // Replies echo the call's packet with fromClient true, since Execute sends that
                // packet back, while InvokeApi pushes carry false. So id 0 selects a push, and any
                // other id selects the reply to that call.
                if (packet.Value<string>("api") == api && packet.Value<bool>("fromClient") == (id != 0) && (id == 0 || packet.Value<int>("id") == id))
                {
                    return packet;
                }
            }
            return null;
        }

        public void Dispose()
        {
            this.socket.CloseAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None).Wait();
            // The pause gives the program time to see the close and drop the session, which
            // CardStaysUnreadAfterItsOnlySubscriberCloses relies on.
            Thread.Sleep(500);
        }
    }

    /// <summary>
    /// All tests share one running program and one folder through the class fixture. A card or
    /// finger file left behind by one test makes the next Put of that file throw.
    /// </summary>
    public class ReaderTests : IClassFixture<ProgramFixture>
    {
        private readonly ProgramFixture program;

        public ReaderTests(ProgramFixture program)
        {
            this.program = program;
        }

        /// <summary>
        /// The photo is 16 random bytes. The card holds ten newline-separated GB2312 fields, the
        /// last of which is the photo's path, and the photo bytes are returned so the test can
        /// compare them with the pushed imageBase64.
        /// </summary>
        private byte[] PutCard(string birthDay = "1990-05-17")
        {
            var photo = Guid.NewGuid().ToByteArray();
            File.WriteAllBytes(this.program.Card + ".bmp", photo);
            var fields = new[] { "张三", "女", "汉", birthDay, "北京市东城区东长安街1号", "110101199005170020", "北京市公安局", "2010.01.01", "2030.01.01", this.program.Card + ".bmp" };
            ProgramFixture.Put(this.program.Card, Encoding.GetEncoding("GB2312").GetBytes(string.Join("\n", fields)));
            return photo;
        }

        [Fact]
        public void GetVersionAnswersTheVersion()
        {
            using (var client = new Client())
            {
                Assert.Equal("1.0", client.Call("GetVersion").Value<string>("body"));
            }
            Assert.Contains("GetVersion", this.program.Output);
        }

        [Fact]
        public void PolicyServerAnswersTheFlashPlayer()
        {
            using (var client = new TcpClient("127.0.0.1", 843))
            {
                var request = Encoding.ASCII.GetBytes("<policy-file-request/>\0");
                client.GetStream().Write(request, 0, request.Length);
                // ReadToEnd returns only when the server closes the connection, which ServeAsync
                // does once the policy middleware returns, so the test also depends on that close.
                var answer = new StreamReader(client.GetStream()).ReadToEnd();
                Assert.Contains("<allow-access-from domain=\"*\" to-ports=\"*\" />", answer);
                Assert.EndsWith("</cross-domain-policy>\0", answer);
            }
        }

        [Fact]
        public void BadCallAnswersAnErrorAndTheConnectionGoesOn()
        {
            using (var client = new Client())
            {
                var unknown = client.Call("NoSuchApi");
                Assert.False(unknown.Value<bool>("state"));
                Assert.Contains("NoSuchApi", unknown.Value<string>("body"));
                Assert.False(client.Call("Subscribe", "NoRole").Value<bool>("state"));
                Assert.Equal("1.0", client.Call("GetVersion").Value<string>("body"));
            }
        }

        [Fact]
        public void CardStaysUnreadAfterItsOnlySubscriberCloses()
        {
            using (var client = new Client())
            {
                // Json.NET writes an enum as its number, so Subscribe gets a number here and the
                // name "IdReader" elsewhere.
                Assert.True(client.Call("Subscribe", Role.IdReader).Value<bool>("body"));
            }
            this.PutCard();
            // With no subscriber left, the card file must still be there after 1.5 seconds; the
            // test then deletes it itself so the tests that follow can put a card.
            Thread.Sleep(1500);
            Assert.True(File.Exists(this.program.Card));
            File.Delete(this.program.Card);
        }

        [Fact]
        public void IdReaderPushesTheCard()
        {
            using (var client = new Client())
            using (var camera = new Client())
            {
                Assert.True(client.Call("Subscribe", "IdReader").Value<bool>("body"));
                camera.Call("Subscribe", Role.CameraReader);
                // A card with an empty birth day must be taken without a push. Next returns the
                // first OnReadIdCard packet, so a push for that card would fail the birthDay check
                // below.
                this.PutCard(string.Empty);
                Assert.True(ProgramFixture.Wait(() => File.Exists(this.program.Card) == false, 5));
                var photo = this.PutCard();
                var card = client.Next("OnReadIdCard", 10)["body"][0];
                Assert.Equal("1", card.Value<string>("sex"));
                Assert.Equal("张三", card.Value<string>("name"));
                Assert.Equal("110101199005170020", card.Value<string>("idCode"));
                Assert.Equal("1990-05-17", card.Value<string>("birthDay"));
                Assert.Equal(Convert.ToBase64String(photo), card.Value<string>("imageBase64"));
                Assert.Null(camera.Next("OnReadIdCard", 1));
            }
        }

        [Fact]
        public void FpReaderPushesAFingerAndNothingForWhiteGlass()
        {
            using (var client = new Client())
            {
                Assert.True(client.Call("Subscribe", "FpReader").Value<bool>("body"));
                // An image whose bytes are all 255 must still be taken from the folder but give no
                // push, and Next waits one second to confirm that.
                ProgramFixture.Put(this.program.Finger, Enumerable.Repeat((byte)255, 75776).ToArray());
                Assert.True(ProgramFixture.Wait(() => File.Exists(this.program.Finger) == false, 5));
                Assert.Null(client.Next("OnReadFingerPrint", 1));

                ProgramFixture.Put(this.program.Finger, new byte[75776]);
                var feature = (string)client.Next("OnReadFingerPrint", 10)["body"][0];
                Assert.Equal(256, Convert.FromBase64String(feature).Length);
            }
        }

        [Fact]
        public void CameraReaderPushesAMirroredFrame()
        {
            using (var client = new Client())
            {
                Assert.True(client.Call("Subscribe", (int)Role.CameraReader).Value<bool>("body"));
                var jpeg = (string)client.Next("OnReadCameraImage", 10)["body"][0];
                using (var frame = new Bitmap(new MemoryStream(Convert.FromBase64String(jpeg))))
                {
                    // The 640×480 camera file comes back at 320×240. With the horizontal mirror,
                    // frame x 40 maps to scaled source x 280, which is file x 560 and blue, and
                    // frame x 280 maps to file x 80, which is red. JPEG shifts colours, so the
                    // checks use thresholds.
                    Assert.Equal(new Size(320, 240), frame.Size);
                    Assert.True(frame.GetPixel(40, 120).B > 200 && frame.GetPixel(40, 120).R < 50);
                    Assert.True(frame.GetPixel(280, 120).R > 200 && frame.GetPixel(280, 120).B < 50);
                }
            }
        }
    }
}
