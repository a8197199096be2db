/*
 * Tests PhoneServer over real HTTP on 127.0.0.1. The tests cover token-guarded routes, uploads
 * into a day folder, downloads of offered files one by one or as a zip, and the QR matrix for its
 * URL. Each test creates the server through Start and stops it in a finally block, so its port is
 * released even when an assertion fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace ImageViewer.Tests {
    public class PhoneTests {
        /// <summary>
        /// The 10-second timeout turns a hung server into a failed test rather than a blocked run.
        /// </summary>
        static HttpClient Client() { return new HttpClient { Timeout = TimeSpan.FromSeconds(10) }; }

        static PhoneServer Start(string root, List<string> offer) {
            // The offer list is given before Start. The first test passes null, meaning nothing is
            // offered.
            PhoneServer server = new PhoneServer(root, true);
            server.Offer(offer);
            server.Start();
            return server;
        }

        [Fact]
        public async Task PhoneUploadsLandInDayFolder() {
            string root = TestHome.NewDir();
            PhoneServer server = Start(root, null);
            try {
                using HttpClient http = Client();
                // Every route sits under the server's token path segment. The next two lines check
                // that the page is served there and that a wrong token gets 404.
                string b = "http://127.0.0.1:" + server.Port + "/" + server.Token;
                Assert.Equal(PhonePage.Html, await http.GetStringAsync(b + "/"));
                Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("http://127.0.0.1:" + server.Port + "/wrongtoken/")).StatusCode);

                byte[] photo = Encoding.ASCII.GetBytes("not really a jpeg");
                long ms = new DateTimeOffset(2021, 5, 6, 7, 8, 10, TimeSpan.Zero).ToUnixTimeMilliseconds();
                string qs = "?name=" + Uri.EscapeDataString("여름 a.jpg") + "&size=" + photo.Length + "&time=" + ms;
                // /has answers "0" or "1" for a name, size and time, so it can be asked before
                // uploading and again after.
                Assert.Equal("0", await http.GetStringAsync(b + "/has" + qs));
                // Uploading the same name twice must keep both copies, not overwrite.
                for (int i = 0; i < 2; i++)
                    Assert.Equal(HttpStatusCode.OK, (await http.PostAsync(b + "/up" + qs, new ByteArrayContent(photo))).StatusCode);
                Assert.Equal("1", await http.GetStringAsync(b + "/has" + qs));

                // The folder is named from today's local date, not from the photo's time
                // parameter.
                string day = Path.Combine(root, DateTime.Now.ToString("yyMMdd"));
                // The second copy gets " (2)" inserted before the extension.
                Assert.Equal(new[] { "여름 a (2).jpg", "여름 a.jpg" }, Directory.GetFiles(day).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
                Assert.Equal(photo, File.ReadAllBytes(Path.Combine(day, "여름 a.jpg")));
                // The file's write time is taken from the time query value in milliseconds.
                Assert.Equal(DateTimeOffset.FromUnixTimeMilliseconds(ms).LocalDateTime, File.GetLastWriteTime(Path.Combine(day, "여름 a.jpg")));

                Assert.Equal(HttpStatusCode.UnsupportedMediaType, (await http.PostAsync(b + "/up?name=notes.txt", new ByteArrayContent(photo))).StatusCode);
                // HttpClient always sends a body length, so a raw socket is needed to send a POST
                // with no Content-Length and see the 411 reply.
                using (TcpClient raw = new TcpClient("127.0.0.1", server.Port)) {
                    NetworkStream st = raw.GetStream();
                    st.ReadTimeout = 10000;
                    byte[] req = Encoding.ASCII.GetBytes("POST /" + server.Token + "/up?name=b.jpg HTTP/1.1\r\nHost: x\r\n\r\n");
                    st.Write(req, 0, req.Length);
                    Assert.StartsWith("HTTP/1.1 411", new StreamReader(st).ReadLine());
                }
                // Neither rejected request may leave a file behind.
                Assert.Equal(2, Directory.GetFiles(day).Length);
            } finally {
                server.Stop();
            }
        }

        [Fact]
        public async Task PhoneTakesOfferedFilesOneByOneOrZipped() {
            string dir = TestHome.NewDir();
            string a = Path.Combine(dir, "a.jpg"), v = Path.Combine(dir, "b 여름.mp4");
            File.WriteAllBytes(a, new byte[] { 1, 2, 3 });
            File.WriteAllBytes(v, new byte[] { 4, 5 });
            PhoneServer server = Start(TestHome.NewDir(), new List<string> { a, v });
            try {
                using HttpClient http = Client();
                string b = "http://127.0.0.1:" + server.Port + "/" + server.Token;
                // The list gives each offered file its index, base name and byte size, with video
                // true for the .mp4.
                Assert.Equal("[{\"i\":0,\"name\":\"a.jpg\",\"size\":3,\"video\":false},{\"i\":1,\"name\":\"b 여름.mp4\",\"size\":2,\"video\":true}]",
                    await http.GetStringAsync(b + "/list"));
                using (ZipArchive zip = new ZipArchive(new MemoryStream(await http.GetByteArrayAsync(b + "/zip")))) {
                    // Zip entries keep the offer order and carry only base names.
                    Assert.Equal(new[] { "a.jpg", "b 여름.mp4" }, zip.Entries.Select(e => e.FullName));
                    MemoryStream m = new MemoryStream();
                    zip.Entries[0].Open().CopyTo(m);
                    Assert.Equal(new byte[] { 1, 2, 3 }, m.ToArray());
                }
                Assert.Equal(new byte[] { 4, 5 }, await http.GetByteArrayAsync(b + "/get/1"));
                // Both index 2, one past the end, and index -1 are rejected with 404.
                Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync(b + "/get/2")).StatusCode);
                Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync(b + "/get/-1")).StatusCode);
                // After the zip and the single download, both indexes are reported done and none
                // busy.
                Assert.Equal("{\"done\":[0,1],\"busy\":[]}", await http.GetStringAsync(b + "/sent"));
            } finally {
                server.Stop();
            }
        }

        [Fact]
        public void QrCodeOfServerUrlDecodesBack() {
            string url = "http://192.168.100.200:8765/abcdefghij";
            bool[,] m = QrCode.Encode(url);
            // This 37-character URL yields a 29-by-29 module matrix, the version 3 QR size (21 + 2
            // × 4).
            Assert.Equal(29, m.GetLength(0));
            Assert.Equal(29, m.GetLength(1));
            // The matrix is indexed [y, x], and ZXing's decoder takes rows of modules, so it is
            // rebuilt row by row.
            bool[][] rows = Enumerable.Range(0, 29).Select(y => Enumerable.Range(0, 29).Select(x => m[y, x]).ToArray()).ToArray();
            Assert.Equal(url, new ZXing.QrCode.Internal.Decoder().decode(rows, null).Text);
            Assert.Empty(QrCode.Encode(""));
        }
    }
}
