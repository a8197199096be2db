/*
 * Runs a small HTTP/1.1 server over raw TCP. A phone can upload photos and videos into a dated
 * folder under a root folder, and can download files the PC has offered, one at a time, as JPEG
 * thumbnails, or as one uncompressed ZIP. Start binds a listener, and an accept thread hands each
 * connection to the thread pool. There Handle reads the header, requires the random Token as the
 * first path segment, and dispatches on method and subpath. Uploads are checked against a
 * name|size index that SetRoot builds in the background, and they are written to a .part file that
 * is renamed when complete. Offered files are reached only by their index in the list set by
 * Offer, and sentSet and busyList record finished and in-flight indices for the phone to poll.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;

namespace ImageViewer
{
    // 폰과 사진을 주고받는 아주 작은 서버.
    internal sealed class PhoneServer
    {
        /// <summary>
        /// Ten random characters made in the constructor; every accepted path must begin with "/"
        /// plus this value, and anything else gets 404.
        /// </summary>
        public readonly string Token;
        /// <summary>
        /// Set by Start to the port actually bound.
        /// </summary>
        public int Port;
        private readonly bool loopbackOnly;
        private TcpListener listener;
        /// <summary>
        /// Set by Stop so AcceptLoop leaves once the blocked accept fails.
        /// </summary>
        private volatile bool stopped;
        /// <summary>
        /// Upload destination, volatile because SetRoot can replace it while Receive runs on pool
        /// threads.
        /// </summary>
        private volatile string root;
        /// <summary>
        /// The latest background index scan; Has waits on it so duplicate checks see a finished
        /// set.
        /// </summary>
        private Task indexTask;
        /// <summary>
        /// Guards the have set, and makes choosing a unique upload name and creating its .part file
        /// one step.
        /// </summary>
        private readonly object gate = new object();
        private readonly List<TcpClient> clients = new List<TcpClient>();
        /// <summary>
        /// Keys are file name, "|" and byte length for every file under the root, subfolders
        /// included, compared without case, e.g. "IMG_1.jpg|2048000".
        /// </summary>
        private HashSet<string> have = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Number of uploads in progress, changed only with Interlocked.
        /// </summary>
        private int active;

        public event Action Connected;
        public event Action<string, long, long> Progress;
        public event Action<string, long> Saved;   // 저장된 실제 경로
        public event Action<string> Skipped;       // 이미 가지고 있어서 건너뜀
        public event Action<string> Failed;

        // 폰에게 보여줄 목록. PC에서 보내기로 고른 것만.
        private volatile List<string> offered = new List<string>();
        /// <summary>
        /// JPEG thumbnails cached by offered index; they must be dropped when a new list arrives
        /// because the indices then name other files.
        /// </summary>
        private readonly Dictionary<int, byte[]> thumbs = new Dictionary<int, byte[]>();
        /// <summary>
        /// Indices fully sent; its lock also guards busyList.
        /// </summary>
        private readonly HashSet<int> sentSet = new HashSet<int>();
        /// <summary>
        /// A list rather than a set, so two concurrent downloads of one index each add and remove
        /// their own entry; SentJson removes duplicates.
        /// </summary>
        private readonly List<int> busyList = new List<int>();   // 지금 보내는 중인 것

        /// <summary>
        /// Swaps the whole list reference instead of editing it, so a request that already captured
        /// the old list keeps a consistent view; null becomes an empty list, and the thumbnail
        /// cache and sent marks are cleared since indices restart.
        /// </summary>
        public void Offer(List<string> files)
        {
            offered = files ?? new List<string>();
            lock (thumbs) thumbs.Clear();
            lock (sentSet) sentSet.Clear();
        }
        public event Action<int> Sent;             // 다 보낸 것
        /// <summary>
        /// True while any upload, accepted or rejected, is being received.
        /// </summary>
        public bool Busy { get { return active > 0; } }

        public PhoneServer(string root, bool loopbackOnly)
        {
            this.loopbackOnly = loopbackOnly;
            var bytes = new byte[10];
            new RNGCryptoServiceProvider().GetBytes(bytes);
            var sb = new StringBuilder();
            // 32 characters, so b % 32 spreads the 256 byte values evenly, giving 5 bits per
            // character and 50 bits for the token.
            const string letters = "abcdefghijkmnpqrstuvwxyz23456789";
            foreach (var b in bytes) sb.Append(letters[b % letters.Length]);
            Token = sb.ToString();
            SetRoot(root);
        }

        /// <summary>
        /// Points uploads at the folder at once and rebuilds the duplicate index on a worker; a
        /// missing folder or an enumeration error leaves whatever was collected so far.
        /// </summary>
        public void SetRoot(string folder)
        {
            root = folder;
            indexTask = Task.Run(delegate
            {
                var s = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    if (Directory.Exists(folder))
                    {
                        var d = new DirectoryInfo(folder);
                        foreach (var f in d.EnumerateFiles("*", SearchOption.AllDirectories))
                            s.Add(f.Name + "|" + f.Length);
                    }
                }
                catch { }
                // The finished set replaces have in one assignment, so readers never see a partly
                // filled set.
                lock (gate) have = s;
            });
        }

        /// <summary>
        /// Tries ports 8765 through 8784 in order and keeps the first that binds, e.g. 8766 when
        /// 8765 is taken; if all fail, port 0 lets the system choose. Port then records the real
        /// port, and the accept thread starts.
        /// </summary>
        public void Start()
        {
            var bindAddress = loopbackOnly ? IPAddress.Loopback : IPAddress.Any;
            for (var p = 8765; p < 8785 && listener == null; p++)
            {
                try
                {
                    var l = new TcpListener(bindAddress, p);
                    l.Start();
                    listener = l;
                }
                catch (SocketException) { }
            }
            if (listener == null)
            {
                listener = new TcpListener(bindAddress, 0);
                listener.Start();
            }
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // Background thread, so it does not keep the process alive.
            new Thread(AcceptLoop) { IsBackground = true, Name = "PhoneServer" }.Start();
        }

        /// <summary>
        /// Stopping the listener makes the blocked AcceptTcpClient throw, ending AcceptLoop;
        /// closing tracked clients makes reads and writes in Handle fail, and its catch and finally
        /// clean up.
        /// </summary>
        public void Stop()
        {
            stopped = true;
            try { if (listener != null) listener.Stop(); } catch { }
            lock (clients)
            {
                foreach (var c in clients) { try { c.Close(); } catch { } }
                clients.Clear();
            }
        }

        // 이 PC의 주소.
        // 공유기와 연결된 주소를 먼저 놓는다. 가상 어댑터나 터널 주소가 앞에 오면
        // 주소를 누르는 사람이 엉뚱한 곳으로 보내진다.
        public static List<string> LocalAddresses()
        {
            var routed = new List<string>();
            var linkOnly = new List<string>();
            try
            {
                foreach (var n in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (n.OperationalStatus != OperationalStatus.Up) continue;
                    if (n.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    if (n.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;
                    var p = n.GetIPProperties();
                    // An interface counts as routed when it has an IPv4 gateway other than
                    // 0.0.0.0.
                    var hasGw = p.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork &&
                                                           !g.Address.Equals(IPAddress.Any));
                    foreach (var a in p.UnicastAddresses)
                    {
                        if (a.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                        if (IPAddress.IsLoopback(a.Address)) continue;
                        var t = a.Address.ToString();
                        if (t.StartsWith("169.254.")) continue;   // 자동 주소 (APIPA)
                        (hasGw ? routed : linkOnly).Add(t);
                    }
                }
            }
            catch { }
            // 게이트웨이가 없는 주소는 마지막에 둔다.
            routed.AddRange(linkOnly);
            // Example: a wireless adapter with a gateway is listed before a host-only virtual
            // adapter without one, whatever order the system reports them in.
            return routed;
        }

        /// <summary>
        /// Each client is tracked so Stop can close it, then handled on the thread pool; any accept
        /// failure ends the loop.
        /// </summary>
        private void AcceptLoop()
        {
            while (!stopped)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); }
                catch { break; }
                lock (clients) clients.Add(client);
                ThreadPool.QueueUserWorkItem(delegate { Handle(client); });
            }
        }

        /// <summary>
        /// Serves exactly one request per connection and then closes it, which matches the
        /// Connection: close header every response sends. All exceptions are swallowed, and finally
        /// always closes and untracks the client.
        /// </summary>
        private void Handle(TcpClient client)
        {
            try
            {
                client.NoDelay = true;
                var st = client.GetStream();
                // 30-second timeouts make a stalled phone throw out of Read or Write instead of
                // holding a pool thread.
                st.ReadTimeout = 30000;
                st.WriteTimeout = 30000;

                // The same 64 KB buffer is later reused by Receive, which also takes the body
                // bytes that arrived with the header.
                var buf = new byte[65536];
                var n = 0;
                var headerEnd = -1;
                while (headerEnd < 0)
                {
                    // The limit is checked before each read, so a header that ends inside the last
                    // read may run past 16384 bytes but never past the buffer.
                    if (n >= 16384) { Respond(st, 431, L.T("요청이 너무 깁니다."), "text/plain; charset=utf-8"); return; }
                    // The peer closed before sending a full header; nothing is answered.
                    var read = st.Read(buf, n, buf.Length - n);
                    if (read <= 0) return;
                    // 새로 읽힌 부분과 그 직전 세 바이트에서만 빈 줄을 찾는다.
                    for (var j = Math.Max(0, n - 3); j + 3 < n + read; j++)
                        if (buf[j] == 13 && buf[j + 1] == 10 && buf[j + 2] == 13 && buf[j + 3] == 10) { headerEnd = j; break; }
                    n += read;
                }

                // headerEnd points at the CR of the blank line, so the header text excludes it and
                // the body starts at headerEnd + 4.
                var head = Encoding.ASCII.GetString(buf, 0, headerEnd).Split(new[] { "\r\n" }, StringSplitOptions.None);
                var first = head[0].Split(' ');
                if (first.Length < 2) { Respond(st, 400, L.T("잘못된 요청입니다."), "text/plain; charset=utf-8"); return; }
                var method = first[0];
                var target = first[1];
                var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                for (var i = 1; i < head.Length; i++)
                {
                    var c = head[i].IndexOf(':');
                    // Header names ignore case, a repeated header keeps its last value, and lines
                    // with no colon or a leading colon are dropped.
                    if (c > 0) headers[head[i].Substring(0, c).Trim()] = head[i].Substring(c + 1).Trim();
                }

                var path = target;
                var qs = "";
                var qmark = target.IndexOf('?');
                if (qmark >= 0) { path = target.Substring(0, qmark); qs = target.Substring(qmark + 1); }
                var prefix = "/" + Token;
                // With token "abc", "/abc" and "/abc/list" pass, while "/abcd" and "/" get 404.
                if (path != prefix && !path.StartsWith(prefix + "/", StringComparison.Ordinal))
                { Respond(st, 404, L.T("없는 주소입니다."), "text/plain; charset=utf-8"); return; }
                // Trim removes every leading and trailing slash, so "/abc/" gives "" and
                // "/abc//list/" gives "list".
                var sub = path.Substring(prefix.Length).Trim('/');
                var q = ParseQuery(qs);

                if (method == "GET" && sub == "")
                {
                    Fire(Connected);
                    Respond(st, 200, PhonePage.Html, "text/html; charset=utf-8");
                }
                else if (method == "GET" && sub == "has")
                {
                    // Cleaned the same way as an upload name, so the key matches what Receive
                    // stores; an unparsable size stays 0.
                    var name = CleanName(Get(q, "name"));
                    long size;
                    long.TryParse(Get(q, "size"), out size);
                    var dup = name != null && Has(name, size);
                    // Skipped fires when the phone asks about a file the PC already has, not
                    // during an upload.
                    if (dup) { var s = Skipped; if (s != null) s(name); }
                    Respond(st, 200, dup ? "1" : "0", "text/plain; charset=utf-8");
                }
                else if (method == "GET" && sub == "list") Respond(st, 200, ListJson(), "application/json; charset=utf-8");
                else if (method == "GET" && sub == "zip") SendZip(st);
                else if (method == "GET" && sub == "sent") Respond(st, 200, SentJson(), "application/json; charset=utf-8");
                else if (method == "GET" && sub.StartsWith("get/", StringComparison.Ordinal)) SendFile(st, sub.Substring(4));
                else if (method == "GET" && sub.StartsWith("thumb/", StringComparison.Ordinal)) SendThumb(st, sub.Substring(6));
                else if (method == "POST" && sub == "up") Receive(st, headers, q, buf, headerEnd + 4, n);
                else Respond(st, 404, L.T("없는 주소입니다."), "text/plain; charset=utf-8");
            }
            catch { }
            finally
            {
                try { client.Close(); } catch { }
                lock (clients) clients.Remove(client);
            }
        }

        /// <summary>
        /// Needs a Content-Length and reads exactly that many bytes. A name that is not an image or
        /// video still has its body drained into Stream.Null, so the phone finishes sending before
        /// the 415 reply. An accepted file goes to root, then a day folder, then the name, is
        /// written as .part, and is renamed on success; on any failure the .part file is deleted
        /// and a 500 carries the exception message.
        /// </summary>
        private void Receive(NetworkStream st, Dictionary<string, string> headers, Dictionary<string, string> q,
                             byte[] buf, int bodyStart, int n)
        {
            string lenText;
            long len;
            if (!headers.TryGetValue("Content-Length", out lenText) || !long.TryParse(lenText, out len) || len < 0)
            { Respond(st, 411, L.T("크기를 알 수 없는 전송입니다."), "text/plain; charset=utf-8"); return; }

            string expect;
            // Sent before the body is read, so a client waiting for it starts sending.
            if (headers.TryGetValue("Expect", out expect) && expect.IndexOf("100-continue", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                var go = Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
                st.Write(go, 0, go.Length);
            }

            var name = CleanName(Get(q, "name"));
            var ok = name != null && (ImageLoader.IsImage(name) || IsVideo(name));
            string part = null;
            string finalPath = null;
            // Counted for the whole transfer, rejected or not, and undone in finally.
            Interlocked.Increment(ref active);
            try
            {
                Stream outStream = Stream.Null;
                if (ok)
                {
                    // The day folder name comes from local time in yyMMdd form.
                    var day = Path.Combine(root, DateTime.Now.ToString("yyMMdd"));
                    Directory.CreateDirectory(day);
                    // Unique checks both the final name and its .part name, and the .part file is
                    // created inside the same lock, so two concurrent uploads of one name get
                    // different paths.
                    lock (gate)
                    {
                        finalPath = Unique(day, name);
                        part = finalPath + ".part";
                        outStream = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 65536);
                    }
                }

                long got = 0;
                var tick = Environment.TickCount;
                using (outStream)
                {
                    // Body bytes already read with the header, capped at len. Example: n = 1000,
                    // bodyStart = 300, len = 500 writes 500; len = 2000 writes 700 and reads 1300
                    // more.
                    var early = (int)Math.Min(len, n - bodyStart);
                    if (early > 0) { outStream.Write(buf, bodyStart, early); got = early; }
                    while (got < len)
                    {
                        // Never asks for more than the remaining body, so bytes beyond
                        // Content-Length are not consumed.
                        var want = (int)Math.Min(buf.Length, len - got);
                        var r = st.Read(buf, 0, want);
                        if (r <= 0) throw new IOException(L.T("전송이 끊겼습니다."));
                        outStream.Write(buf, 0, r);
                        got += r;
                        // Progress fires at most about every 100 ms and only for accepted files,
                        // so the final chunk may not be reported.
                        if (ok && Environment.TickCount - tick > 100)
                        {
                            tick = Environment.TickCount;
                            var pr = Progress; if (pr != null) pr(name, got, len);
                        }
                    }
                }

                // Reached only after the whole body was drained.
                if (!ok) { Respond(st, 415, L.T("사진이나 동영상이 아닙니다."), "text/plain; charset=utf-8"); return; }

                File.Move(part, finalPath);
                // Cleared so finally does not try to delete a file that was already renamed.
                part = null;

                long ms;
                // time is Unix epoch milliseconds; unparsable values, or values not above the
                // fixed lower bound, leave the receive time, and errors while setting it are
                // ignored.
                if (long.TryParse(Get(q, "time"), out ms) && ms > 631152000000L)
                {
                    try { File.SetLastWriteTime(finalPath, DateTimeOffset.FromUnixTimeMilliseconds(ms).LocalDateTime); }
                    catch { }
                }
                // The key uses the cleaned name and the declared length, so a later "has" query
                // with the same name and size reports a duplicate even if the file was saved under
                // a numbered name.
                lock (gate) have.Add(name + "|" + len);
                var saved = Saved; if (saved != null) saved(finalPath, len);
                Respond(st, 200, "ok", "text/plain; charset=utf-8");
            }
            catch (Exception ex)
            {
                var fail = Failed; if (fail != null) fail(name ?? "");
                // Writing the error may itself fail when the connection is gone.
                try { Respond(st, 500, ex.Message, "text/plain; charset=utf-8"); } catch { }
            }
            finally
            {
                Interlocked.Decrement(ref active);
                if (part != null) { try { File.Delete(part); } catch { } }
            }
        }

        // ------------------------------ PC가 폰으로 보내기 ------------------------------
        // 사진 하나는 주소를 누르고, 여럿은 "모두 한 묶음으로 받기"를 누른다.
        private static readonly HashSet<string> videoExts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { ".mp4", ".mov", ".m4v", ".3gp", ".3g2", ".mkv", ".webm", ".avi", ".wmv", ".mts", ".m2ts" };

        /// <summary>
        /// Compares the extension without case; a name with no extension gives "" and counts as not
        /// a video.
        /// </summary>
        public static bool IsVideo(string name) { return videoExts.Contains(Path.GetExtension(name)); }

        /// <summary>
        /// Builds a JSON array of objects with i, name, size and video, where i is the offered
        /// index. Files that cannot be read are skipped, so gaps appear, e.g. a missing second file
        /// gives i values 0 and 2.
        /// </summary>
        private string ListJson()
        {
            var list = offered;
            var sb = new StringBuilder("[");
            for (var i = 0; i < list.Count; i++)
            {
                long size = 0;
                try { size = new FileInfo(list[i]).Length; } catch { continue; }
                // The builder starts as "[", so a comma goes in only once an item has been
                // written.
                if (sb.Length > 1) sb.Append(',');
                sb.Append("{\"i\":").Append(i).Append(",\"name\":\"").Append(JsonText(Path.GetFileName(list[i])))
                  .Append("\",\"size\":").Append(size).Append(",\"video\":").Append(IsVideo(list[i]) ? "true" : "false")
                  .Append('}');
            }
            return sb.Append(']').ToString();
        }

        private static string JsonText(string s)
        {
            var sb = new StringBuilder();
            foreach (var c in s)
            {
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                else sb.Append(c);
            }
            return sb.ToString();
        }

        // 목록에 있는 번호인지 먼저 본다. 아무 이름이나 넣어 PC의 파일을 꺼낼 수 없게.
        private string OfferedPath(string indexText, out int index)
        {
            // NumberStyles.None rejects signs and spaces, so index is never negative; with the
            // upper-bound check, only entries of the offered list are reachable. Returns null when
            // the file no longer exists.
            var list = offered;
            if (!int.TryParse(indexText, NumberStyles.None, CultureInfo.InvariantCulture, out index))
                return null;
            if (index >= list.Count) return null;
            return File.Exists(list[index]) ? list[index] : null;
        }

        /// <summary>
        /// Streams one offered file with a plain ASCII filename and a UTF-8 filename* parameter.
        /// The index is busy during the send, and it is marked sent and Sent is raised only after
        /// the whole file is written; a failure propagates to Handle.
        /// </summary>
        private void SendFile(NetworkStream st, string indexText)
        {
            int index;
            var path = OfferedPath(indexText, out index);
            if (path == null) { Respond(st, 404, L.T("없는 파일입니다."), "text/plain; charset=utf-8"); return; }
            var n = Path.GetFileName(path);
            var ascii = new StringBuilder();
            // Non-ASCII, control, quote and backslash characters become '_', e.g. "사진 1.jpg" gives
            // "__ 1.jpg".
            foreach (var c in n) ascii.Append(c < ' ' || c > '~' || c == '"' || c == '\\' ? '_' : c);
            lock (sentSet) busyList.Add(index);
            try
            {
                // ReadWrite and Delete sharing let the PC keep using the file while it is sent;
                // Content-Length is the length at open.
                using (var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 65536, FileOptions.SequentialScan))
                {
                    var head = "HTTP/1.1 200 OK\r\nContent-Type: " + Mime(n) + "\r\nContent-Length: " + f.Length +
                               "\r\nContent-Disposition: attachment; filename=\"" + ascii + "\"; filename*=UTF-8''" + Uri.EscapeDataString(n) +
                               "\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n";
                    var h = Encoding.ASCII.GetBytes(head);
                    st.Write(h, 0, h.Length);
                    var b = new byte[65536];
                    int r;
                    while ((r = f.Read(b, 0, b.Length)) > 0) st.Write(b, 0, r);
                    st.Flush();
                }
            }
            finally
            {
                lock (sentSet) busyList.Remove(index);   // 끊겨도 보내는 중으로 남지 않게
            }
            lock (sentSet) sentSet.Add(index);
            var sent = Sent; if (sent != null) sent(index);
        }

        // ------------------------------ 모두 한 묶음으로 (zip) ------------------------------
        // 압축은 하지 않는다. 사진을 압축해도 줄지 않고 컴퓨터만 쓴다.
        private static uint[] crcTable;

        /// <summary>
        /// Computes the CRC-32 that ZIP entries need (reflected polynomial 0xEDB88320, all-ones
        /// start and final XOR) and returns the byte count read. The table is filled lazily;
        /// concurrent first calls each build the same table.
        /// </summary>
        private static uint FileCrc(string path, out long size)
        {
            if (crcTable == null)
            {
                var t = new uint[256];
                for (uint n = 0; n < 256; n++) { var c = n; for (var k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1; t[n] = c; }
                crcTable = t;
            }
            uint crc = 0xFFFFFFFFu;
            size = 0;
            var b = new byte[65536];
            using (var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 65536, FileOptions.SequentialScan))
            {
                int r;
                while ((r = f.Read(b, 0, b.Length)) > 0)
                {
                    for (var i = 0; i < r; i++) crc = crcTable[(crc ^ b[i]) & 0xFF] ^ (crc >> 8);
                    size += r;
                }
            }
            return crc ^ 0xFFFFFFFFu;
        }

        /// <summary>
        /// Per-entry values found in SendZip's first pass and reused for the local header, the data
        /// and the central directory.
        /// </summary>
        private sealed class ZipItem
        {
            public int Index;
            public string Path;
            public byte[] Name;
            public long Size;
            public uint Crc;
            public ushort Time, Date;
            public long Offset;
        }

        /// <summary>
        /// Writes a local header (30 bytes plus the name) or a central header (46 bytes plus the
        /// name); these sizes must match those summed in SendZip, or the offsets and Content-Length
        /// will be wrong.
        /// </summary>
        private static byte[] ZipHead(ZipItem z, bool central)
        {
            // 32비트를 넘는 것을 받는 사람이 제대로 읽을 수 없으니 만들지 않는다 (위에서 거른다).
            var m = new MemoryStream();
            var w = new BinaryWriter(m);
            w.Write(central ? 0x02014b50u : 0x04034b50u);
            // Only the central header carries "version made by" before "version needed".
            if (central) w.Write((ushort)20);
            w.Write((ushort)20);
            w.Write((ushort)0x0800);   // 이름이 UTF-8
            w.Write((ushort)0);        // 압축 안 함
            w.Write(z.Time); w.Write(z.Date);
            w.Write(z.Crc);
            w.Write((uint)z.Size); w.Write((uint)z.Size);
            w.Write((ushort)z.Name.Length);
            // Extra field length, always empty.
            w.Write((ushort)0);
            // Comment length, disk number, internal and external attributes, then where this
            // entry's local header starts.
            if (central) { w.Write((ushort)0); w.Write((ushort)0); w.Write((ushort)0); w.Write(0u); w.Write((uint)z.Offset); }
            w.Write(z.Name);
            w.Flush();
            return m.ToArray();
        }

        /// <summary>
        /// Reads each file fully once for CRC and size, so all headers and the exact Content-Length
        /// are known before any byte goes out, then streams local headers with data, the central
        /// directory and a 22-byte end record.
        /// </summary>
        private void SendZip(NetworkStream st)
        {
            var list = offered;
            var items = new List<ZipItem>();
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            long offset = 0, central = 0;
            for (var i = 0; i < list.Count; i++)
            {
                if (!File.Exists(list[i])) continue;
                var n = Path.GetFileName(list[i]);
                var baseName = Path.GetFileNameWithoutExtension(n);
                var ext = Path.GetExtension(n);
                var k = 2;
                while (!used.Add(n)) n = baseName + " (" + k++ + ")" + ext;

                var z = new ZipItem { Index = i, Path = list[i], Name = Encoding.UTF8.GetBytes(n) };
                z.Crc = FileCrc(list[i], out z.Size);
                var t = File.GetLastWriteTime(list[i]);
                // DOS dates cannot go below 1980.
                if (t.Year < 1980) t = new DateTime(1980, 1, 1);
                // DOS time packs hour, minute and seconds/2, e.g. 13:45:31 gives
                // (13<<11)|(45<<5)|15 = 28079.
                z.Time = (ushort)((t.Hour << 11) | (t.Minute << 5) | (t.Second / 2));
                // DOS date packs years since 1980, month and day.
                z.Date = (ushort)(((t.Year - 1980) << 9) | (t.Month << 5) | t.Day);
                z.Offset = offset;
                // offset is where the next local header starts and ends as the central directory
                // start; central sums central header sizes.
                offset += 30 + z.Name.Length + z.Size;
                central += 46 + z.Name.Length;
                items.Add(z);
            }
            if (items.Count == 0) { Respond(st, 404, L.T("보낼 파일이 없습니다."), "text/plain; charset=utf-8"); return; }
            // 4GB를 넘거나 개수가 많으면 받는 사람이 제대로 읽지 못한다 (ZIP64는 별도).
            // 받는 사람이 어차피 받지 못할 파일을 다 보낸 다음에 "못 보냈습니다"로 끝내지 않고 시작 전에 안내한다.
            if (items.Count > 65000 || offset + central > 0xFFFF0000L)
            { Respond(st, 413, L.T("한 묶음으로 받기에는 너무 큽니다."), "text/plain; charset=utf-8"); return; }

            lock (sentSet) foreach (var z in items) busyList.Add(z.Index);
            try
            {
                // Body length is all local parts, the central directory and the 22-byte end
                // record.
                var head = "HTTP/1.1 200 OK\r\nContent-Type: application/zip\r\nContent-Length: " + (offset + central + 22) +
                           "\r\nContent-Disposition: attachment; filename=\"brickview_" + DateTime.Now.ToString("yyMMdd_HHmmss") + ".zip\"" +
                           "\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n";
                var h = Encoding.ASCII.GetBytes(head);
                st.Write(h, 0, h.Length);
                var b = new byte[65536];
                foreach (var z in items)
                {
                    var hd = ZipHead(z, false);
                    st.Write(hd, 0, hd.Length);
                    var left = z.Size;
                    using (var f = new FileStream(z.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 65536, FileOptions.SequentialScan))
                        while (left > 0)
                        {
                            var r = f.Read(b, 0, (int)Math.Min(b.Length, left));
                            // If a file shrank after its CRC was taken, the body could no longer
                            // match Content-Length, so sending stops; extra growth is ignored
                            // since only Size bytes are read.
                            if (r <= 0) throw new IOException(L.T("보내는 동안 파일이 바뀌었습니다."));
                            st.Write(b, 0, r);
                            left -= r;
                        }
                }
                foreach (var z in items)
                {
                    var hd = ZipHead(z, true);
                    st.Write(hd, 0, hd.Length);
                }
                var m = new MemoryStream();
                var w = new BinaryWriter(m);
                // End record: disk numbers 0, entry counts for this disk and in total, central
                // directory size and start, and an empty comment.
                w.Write(0x06054b50u);
                w.Write((ushort)0); w.Write((ushort)0);
                w.Write((ushort)items.Count); w.Write((ushort)items.Count);
                w.Write((uint)central); w.Write((uint)offset);
                w.Write((ushort)0);
                w.Flush();
                var end = m.ToArray();
                st.Write(end, 0, end.Length);
                st.Flush();
            }
            finally
            {
                // 도중에 끊겨도 이어서 다시 시도할 수 있게 "보내는 중" 표시를 남기지 않는다.
                lock (sentSet) foreach (var z in items) busyList.Remove(z.Index);
            }
            // Entries are marked sent only after the whole archive was written.
            lock (sentSet) foreach (var z in items) sentSet.Add(z.Index);
            var sent = Sent;
            if (sent != null) foreach (var z in items) sent(z.Index);
        }

        private void SendThumb(NetworkStream st, string indexText)
        {
            int index;
            // Captured so a thumbnail built for an old list is not cached after Offer replaced it.
            var list = offered;
            var path = OfferedPath(indexText, out index);
            byte[] b = null;
            if (path != null && !IsVideo(path))
            {
                lock (thumbs) thumbs.TryGetValue(index, out b);
                if (b == null)
                {
                    // 폰 화면에서는 240픽셀이면 충분하다.
                    try
                    {
                        var src = ImageLoader.Load(path, 240, true, true);
                        var je = new JpegBitmapEncoder { QualityLevel = 80 };
                        je.Frames.Add(BitmapFrame.Create(src));
                        using (var m = new MemoryStream())
                        {
                            je.Save(m);
                            b = m.ToArray();
                        }
                        lock (thumbs) if (ReferenceEquals(list, offered)) thumbs[index] = b;   // 그사이 새 목록이 왔으면 남기지 않는다
                    }
                    catch { b = null; }
                }
            }
            // Videos, unknown indices and images that fail to decode all answer 404.
            if (b == null) { Respond(st, 404, L.T("그림이 없습니다."), "text/plain; charset=utf-8"); return; }
            var head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: image/jpeg\r\nContent-Length: " + b.Length +
                       "\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n");
            st.Write(head, 0, head.Length);
            st.Write(b, 0, b.Length);
            st.Flush();
        }

        /// <summary>
        /// Example output: {"done":[0,2],"busy":[1]}; an index being sent again can appear in both.
        /// </summary>
        private string SentJson()
        {
            // 보내는 중과 끝난 것을 따로 보낸다.
            // busy는 중복을 제거해 보낸다.
            lock (sentSet) return "{\"done\":[" + string.Join(",", sentSet.Select(i => i.ToString(CultureInfo.InvariantCulture))) +
                   "],\"busy\":[" + string.Join(",", busyList.Distinct().Select(i => i.ToString(CultureInfo.InvariantCulture))) + "]}";
        }

        /// <summary>
        /// Unlisted extensions such as .avi fall back to application/octet-stream.
        /// </summary>
        private static string Mime(string name)
        {
            switch (Path.GetExtension(name).ToLowerInvariant())
            {
                case ".jpg": case ".jpe": case ".jpeg": case ".jfif": return "image/jpeg";
                case ".png": return "image/png";
                case ".gif": return "image/gif";
                case ".webp": return "image/webp";
                case ".bmp": return "image/bmp";
                case ".heif": case ".heic": return "image/heic";
                case ".mp4": case ".m4v": return "video/mp4";
                case ".mov": return "video/quicktime";
                case ".webm": return "video/webm";
                default: return "application/octet-stream";
            }
        }

        /// <summary>
        /// Blocks until the latest scan ends, ignoring its errors, then checks the name|size key.
        /// </summary>
        private bool Has(string name, long size)
        {
            try { indexTask.Wait(); } catch { }
            lock (gate) return have.Contains(name + "|" + size);
        }

        /// <summary>
        /// If "IMG.jpg" or "IMG.jpg.part" exists, tries "IMG (2).jpg", then "IMG (3).jpg", and so
        /// on.
        /// </summary>
        private static string Unique(string dir, string name)
        {
            var path = Path.Combine(dir, name);
            var bare = Path.GetFileNameWithoutExtension(name);
            var ext = Path.GetExtension(name);
            var n = 2;
            while (File.Exists(path) || File.Exists(path + ".part"))
                path = Path.Combine(dir, bare + " (" + n++ + ")" + ext);
            return path;
        }

        // 폴더 이동이 섞이면 엉뚱한 곳에 저장될 수 있으니 마지막 이름만 쓴다.
        private static string CleanName(string name)
        {
            // Example: "DCIM/Camera/a:b.jpg" gives "a_b.jpg"; blank input, a name of only dots, or
            // more than 200 characters gives null.
            if (string.IsNullOrWhiteSpace(name)) return null;
            var slash = name.LastIndexOfAny(new[] { '/', '\\' });
            if (slash >= 0) name = name.Substring(slash + 1);
            var sb = new StringBuilder();
            var invalid = Path.GetInvalidFileNameChars();
            foreach (var c in name) sb.Append(Array.IndexOf(invalid, c) >= 0 || c < ' ' ? '_' : c);
            name = sb.ToString().Trim().TrimEnd('.');
            if (name.Length == 0 || name.Length > 200) return null;
            return name;
        }

        private static string Get(Dictionary<string, string> q, string key)
        {
            string v; return q.TryGetValue(key, out v) ? v : null;
        }

        /// <summary>
        /// Splits on '&amp;' and unescapes only values; '+' becomes a space before unescaping, so
        /// an encoded %2B survives as '+'. Pairs with no key or no '=' and values with bad escapes
        /// are dropped, and a repeated key keeps its last value.
        /// </summary>
        private static Dictionary<string, string> ParseQuery(string query)
        {
            var d = new Dictionary<string, string>();
            foreach (var pair in query.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var i = pair.IndexOf('=');
                if (i <= 0) continue;
                try { d[pair.Substring(0, i)] = Uri.UnescapeDataString(pair.Substring(i + 1).Replace('+', ' ')); }
                catch { }
            }
            return d;
        }

        private static void Fire(Action a) { if (a != null) a(); }

        /// <summary>
        /// The reason phrase is "OK" only for 200 and "Error" otherwise; Content-Length counts
        /// UTF-8 bytes, not characters.
        /// </summary>
        private static void Respond(Stream st, int code, string text, string type = "text/plain; charset=utf-8")
        {
            var body = Encoding.UTF8.GetBytes(text);
            var head = "HTTP/1.1 " + code + " " + (code == 200 ? "OK" : "Error") + "\r\nContent-Type: " + type +
                       "\r\nContent-Length: " + body.Length + "\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n";
            var h = Encoding.ASCII.GetBytes(head);
            st.Write(h, 0, h.Length);
            st.Write(body, 0, body.Length);
            st.Flush();
        }
    }
}
