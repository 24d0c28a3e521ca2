/*
 * Self-checks for the client, each run as its own entry point that writes a result to a file or
 * the console and returns 0 on success or 1 on failure. StatusProbe, ConnectionPreview, ApiProbe
 * and UiSmoke exercise live engine state, the connection animation, the access service and the
 * main window. Run executes a fixed sequence of named checks against the config parser, the
 * statistics parsers, ConfigStore, AccessApi, InstallPolicy, ConnectionMotion and RecoveryBackup
 * inside one wrapper that counts passes and failures. Most parser checks start from the Fixture
 * config and change one line with Replace, so each check targets a single rule. Assert and Reject
 * turn conditions into exceptions that the wrapper or UiSmoke catches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Drawing;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace BadassVpn {
public static class SelfTests {
    /// <summary>
    /// Polls the engine once and writes its fields to path. Returns 0 only when the state is
    /// Running and statistics are available, so a successful write can still return 1.
    /// </summary>
    public static int StatusProbe(string path) {
        Snapshot s = Engine.Poll();
        File.WriteAllText(path, "State=" + s.State + "; stats=" + s.StatisticsAvailable + "; peers=" + s.SeenPeers
            + "; recent=" + s.RecentPeers + "; rx=" + s.Rx + "; tx=" + s.Tx);
        return s.State == TunnelState.Running && s.StatisticsAvailable ? 0 : 1;
    }
    public static int ConnectionPreview(string directory) {
        Directory.CreateDirectory(directory);
        // The using statement covers the whole loop, so one control renders all 90 frames and is
        // disposed only after the last one.
        using (var motion = new ConnectionMotion { Size = new Size(640, 156) })
            for (int i = 0; i < 90; i++) {
                // Frames 0–19 show Waiting and 20–89 Connected. The progress value i/20 runs from
                // 0 up to 4.45, so it goes past 1 once the first phase is over.
                motion.PreviewFrame(i < 20 ? ConnectionVisual.Waiting
                    : ConnectionVisual.Connected, i / 20f);
                // A fresh bitmap per frame is saved twice and disposed after both saves. The D3
                // format pads the index to three digits (frame-000 to frame-089), so names sort in
                // frame order.
                using (var bitmap = new Bitmap(640, 156)) {
                    motion.DrawToBitmap(bitmap, new Rectangle(0, 0, 640, 156));
                    // With no format given, a new GDI+ bitmap is saved as PNG, matching the
                    // extension.
                    bitmap.Save(Path.Combine(directory, "frame-" + i.ToString("D3") + ".png"));
                    bitmap.Save(Path.Combine(directory, "frame-" + i.ToString("D3") + ".gif"), System.Drawing.Imaging.ImageFormat.Gif);
                }
            }
        return 0;
    }
    /// <summary>
    /// Calls the plans endpoint through the same AccessApi class the client uses and prints two
    /// fields from the reply.
    /// </summary>
    public static int ApiProbe() {
        try {
            var api = new AccessApi(false, false);
            var plans = api.Plans();
            Console.WriteLine("PASS API via actual Windows client: mode=" + AccessApi.Text(plans, "mode")
                + "; payments_available=" + AccessApi.Flag(plans, "payments_available"));
            return 0;
        } catch (Exception exception) {
            // The message is printed only for AccessProblem. Any other exception shows just its
            // type name.
            Console.WriteLine("FAIL API via Windows client: " +
                (exception is AccessProblem ? exception.Message : exception.GetType().Name));
            return 1;
        }
    }
    /// <summary>
    /// Builds the real main window without showing it to the user, checks its initial layout,
    /// selects server 50 and checks that the tariffs view opens. It saves screenshots to path and
    /// path + ".tariffs.png" and writes the verdict to path + ".txt". Any exception, including a
    /// failed Assert, is written there in full and returns 1.
    /// </summary>
    public static int UiSmoke(string path) {
        Application.EnableVisualStyles();
        // Both application-wide settings must be applied before the first window is created, which
        // is why they come before MainForm.
        Application.SetCompatibleTextRenderingDefault(false);
        try {
            using (var form = new MainForm(true)) {
                form.ShowInTaskbar = false;
                // Zero opacity and no taskbar entry keep the window out of sight while it is still
                // created, shown and laid out.
                form.Opacity = 0;
                form.Show();
                // Lets pending window messages run so handles and layout exist before the control
                // tree is walked and drawn.
                Application.DoEvents();
                form.PerformLayout();
                // The tree is copied once. Later assertions reuse this array, so controls created
                // after this point are not seen.
                var controls = AllControls(form).ToArray();
                Assert(form.Icon != null);
                Assert(!controls.OfType<Label>().Any(label => label.Text.Contains("Все номера используют один общий сервер")));
                Assert(controls.OfType<TabControl>().Single().TabPages.Count == 4);
                Assert(controls.OfType<TabControl>().Single().SelectedTab.Text == "СЕРВЕРЫ");
                var list = controls.OfType<ListBox>().Single();
                // The list must hold exactly 50 entries, and the last one at index 49 must read
                // "Сервер 50".
                Assert(list.Items.Count == 50 && list.Items[49].ToString() == "Сервер 50");
                using (var capture = new Bitmap(form.Width, form.Height)) {
                    form.DrawToBitmap(capture, new Rectangle(0, 0, form.Width, form.Height));
                    capture.Save(path);
                }
                // Blocks until the async request finishes. GetAwaiter().GetResult() rethrows the
                // task's own exception rather than an AggregateException.
                form.RequestServer(50).GetAwaiter().GetResult();
                // Server numbers start at 1 and list indexes at 0, so server 50 is index 49.
                Assert(list.SelectedIndex == 49);
                Assert(controls.OfType<TabControl>().Single().SelectedTab.Text == "ТАРИФЫ");
                Assert(controls.OfType<Label>().Any(label => label.Text == "Выберите тариф — доступ появится автоматически."));
                // Single throws if the button is missing or appears twice, and that counts as a
                // failure like a false assertion.
                Assert(!controls.OfType<Button>().Single(button => button.Text == "ОПЛАТИТЬ ЧЕРЕЗ ЮKASSA").Enabled);
                Assert(!controls.OfType<Button>().Single(button => button.Text == "ОТКЛЮЧИТЬ").Enabled);
                Assert(controls.OfType<Button>().Any(b => b.Text == "ИМПОРТ .CONF"));
                using (var capture = new Bitmap(form.Width, form.Height))
                { form.DrawToBitmap(capture, new Rectangle(0, 0, form.Width, form.Height)); capture.Save(path + ".tariffs.png"); }
                form.Close();
                File.WriteAllText(path + ".txt", "PASS Server list opens first; 50 choices; selecting 50 without access opens tariffs; " +
                    "payments unavailable by default; no false connection. No VPN services or network requests used.");
            }
            return 0;
        } catch (Exception exception) {
            File.WriteAllText(path + ".txt", "FAIL UI construction: " + exception);
            return 1;
        }
    }
    /// <summary>
    /// Walks the tree depth-first, yielding each child before its descendants, so every nested
    /// control of the form is visited.
    /// </summary>
    static IEnumerable<Control> AllControls(Control parent) {
        foreach (Control child in parent.Controls) {
            yield return child;
            foreach (var nested in AllControls(child)) yield return nested;
        }
    }
    /// <summary>
    /// Returns 32 random bytes as Base64, a 44-character string. Each call gives a new value, so
    /// the fixture's private and public keys never match.
    /// </summary>
    static string Key() {
        var bytes = new byte[32];
        using (var generator = RandomNumberGenerator.Create()) generator.GetBytes(bytes);
        return Convert.ToBase64String(bytes);
    }
    static string Fixture() {
        return "[Interface]\nPrivateKey = " + Key() + "\nAddress = 10.0.0.2/32\nDNS = 1.1.1.1\n"
            + "[Peer]\nPublicKey = " + Key() + "\nAllowedIPs = 0.0.0.0/0, ::/0\nEndpoint = 192.0.2.1:51820\nPersistentKeepalive = 25\n";
    }
    static void Assert(bool condition) { if (!condition) throw new Exception("Assertion failed"); }
    /// <summary>
    /// Passes only when the parser throws FormatException. A successful parse throws, and any other
    /// exception type escapes to the wrapper, so both count as failures.
    /// </summary>
    static void Reject(string text) {
        try { ConfigParser.Parse(text); } catch (FormatException) { return; }
        throw new Exception("Unsafe config accepted");
    }
    /// <summary>
    /// Runs every check in the listed order in this process, writes one PASS or FAIL line per check
    /// and a TOTAL line to reportPath, and returns 0 only when no check failed.
    /// </summary>
    public static int Run(string reportPath) {
        var report = new StringBuilder(); int passed = 0, failed = 0;
        // The wrapper swallows every exception and records only the check's name, so the report
        // carries no failure details. The passed and failed counters live in the closure.
        Action<string, Action> test = (name, action) => {
            try { action(); passed++; report.AppendLine("PASS " + name); }
            catch { failed++; report.AppendLine("FAIL " + name); }
        };
        // One peer, a DNS entry and an Endpoints value equal to the single endpoint string are all
        // required.
        test("valid WireGuard config", () => { var cfg = ConfigParser.Parse(Fixture()); Assert(cfg.PeerCount == 1 && cfg.HasDns && cfg.Endpoints == "192.0.2.1:51820"); });
        test("IPv6 endpoint", () => { Assert(ConfigParser.Parse(Fixture().Replace("192.0.2.1:51820", "[2001:db8::1]:51820")).PeerCount == 1); });
        // Renaming the key leaves the interface with no private key and an unrecognised field.
        test("missing private key rejected", () => Reject(Fixture().Replace("PrivateKey = ", "UnknownKey = ")));
        // The bad line is inserted before the fixture's own PrivateKey, so the interface then
        // holds two keys.
        test("invalid base64 key rejected", () => Reject(Fixture().Replace("[Interface]", "[Interface]\nPrivateKey = invalid")));
        test("shell hook rejected", () => Reject(Fixture().Replace("[Peer]", "PostUp = calc.exe\n[Peer]")));
        test("AmneziaWG 3.1 parameters preserved", () => {
            // The AmneziaWG fields go just before [Peer], which places them at the end of the
            // interface section. The check requires that the parsed text keeps them.
            var cfg = ConfigParser.Parse(Fixture().Replace("[Peer]", "Jc = 4\nS3 = 0\nS4 = 0\nH1 = 1-100\nHeaderProtectionKey = " + Key() + "\nRekeyAfterTime = 120\nRandomTrailers = on\nDisableCookies = on\nI1 = <r 16><t>\n[Peer]"));
            Assert(cfg.IsAmnezia && cfg.Text.Contains("RandomTrailers = on") && cfg.Text.Contains("HeaderProtectionKey = "));
        });
        // 65536 is one above the largest unsigned 16-bit value.
        test("AWG numeric overflow rejected", () => Reject(Fixture().Replace("[Peer]", "Jc = 65536\n[Peer]")));
        test("AWG timer and keepalive ranges preserved", () => {
            // Ranges written as low-high must be kept verbatim for both the rekey timer and the
            // keepalive.
            var cfg = ConfigParser.Parse(Fixture().Replace("[Peer]", "RekeyAfterTime = 100-120\nMaxHandshakeAttempts = 10-20\n[Peer]" )
                .Replace("PersistentKeepalive = 25", "PersistentKeepalive = 20-30"));
            Assert(cfg.Text.Contains("RekeyAfterTime = 100-120") && cfg.Text.Contains("PersistentKeepalive = 20-30"));
        });
        // The low bound here is above the high bound.
        test("AWG reversed header range rejected", () => Reject(Fixture().Replace("[Peer]", "H1 = 100-1\n[Peer]")));
        test("AWG invalid header key rejected", () => Reject(Fixture().Replace("[Peer]", "HeaderProtectionKey = invalid\n[Peer]")));
        test("AWG invalid flag rejected", () => Reject(Fixture().Replace("[Peer]", "DisableCookies = maybe\n[Peer]")));
        // Appended after the peer block, the field lands in [Peer] rather than [Interface].
        test("AWG field in peer rejected", () => Reject(Fixture() + "Jc = 4\n"));
        test("AWG control template rejected", () => Reject(Fixture().Replace("[Peer]", "I1 = <r\u0001>\n[Peer]")));
        // The newline is removed along with the line, so no empty line is left behind.
        test("peer endpoint required", () => Reject(Fixture().Replace("Endpoint = 192.0.2.1:51820\n", "")));
        // An IPv4 prefix has at most 32 bits, so /33 is out of range.
        test("IPv4 prefix bounded", () => Reject(Fixture().Replace("10.0.0.2/32", "10.0.0.2/33")));
        // The fixture plus MaxBytes spaces must exceed the parser's size limit.
        test("oversized config rejected", () => Reject(Fixture() + new string(' ', ConfigParser.MaxBytes)));
        test("duplicate private key rejected", () => Reject(Fixture().Replace("[Peer]", "PrivateKey = " + Key() + "\n[Peer]")));
        // Replacing ":51820" gives port 65536, one above the largest valid port, 65535.
        test("bad endpoint port rejected", () => Reject(Fixture().Replace(":51820", ":65536")));
        // The config has an interface but no peer, so the parse must fail. The full exception
        // text, including message, stack and inner exceptions, must not contain the key. If the
        // parse succeeds, the final throw marks a failure.
        test("key not emitted into error", () => {
            string key = Key();
            try { ConfigParser.Parse("[Interface]\nPrivateKey = " + key + "\n"); }
            catch (Exception exception) { Assert(!exception.ToString().Contains(key)); return; }
            throw new Exception();
        });
        // The round trip shows the second argument choosing the direction: false protects and true
        // reverses it. The protected bytes must not contain the plaintext.
        test("DPAPI compatible named machine encryption", () => {
            var secret = Encoding.UTF8.GetBytes("sensitive-configuration-fixture");
            var encrypted = ConfigStore.Protect(secret, false);
            Assert(!Encoding.UTF8.GetString(encrypted).Contains("sensitive-configuration-fixture"));
            Assert(ConfigStore.Protect(encrypted, true).SequenceEqual(secret));
        });
        test("stats sum and zero handshake", () => {
            // Columns are peer, rx and tx, then peer and handshake time, with "now" set to 1000.
            // Rx is 12+5=17 and Tx is 34+6=40. A handshake time of 0 is never counted as recent,
            // and HasHandshake stays false.
            var sample = Engine.ParseStatistics("peer1\t12\t34\npeer2\t5\t6\n", "peer1\t0\npeer2\t0\n", 1000);
            Assert(sample.Rx == 17 && sample.Tx == 40 && sample.RecentPeers == 0 && !sample.HasHandshake);
        });
        test("stale and future handshake not recent", () => {
            // With now=1000, 819 is 181 seconds old and 1001 lies in the future. Neither counts as
            // recent, yet both are counted as seen.
            var sample = Engine.ParseStatistics("", "p1\t819\np2\t1001\n", 1000);
            Assert(sample.RecentPeers == 0 && sample.SeenPeers == 2);
        });
        test("one peer does not imply all online", () => {
            // 999 is one second old and counts as recent, while 0 does not. SeenPeers still counts
            // both listed peers.
            var sample = Engine.ParseStatistics("", "p1\t999\np2\t0\n", 1000);
            Assert(sample.RecentPeers == 1 && sample.SeenPeers == 2);
        });
        test("negative stats rejected", () => {
            try { Engine.ParseStatistics("peer\t-1\t2", "", 1000); } catch (FormatException) { return; }
            throw new Exception();
        });
        test("command quoting rejects injection", () => {
            // An embedded double quote must cause a refusal with ArgumentException rather than be
            // escaped.
            try { Engine.Quote("file\" injected"); } catch (ArgumentException) { return; }
            throw new Exception();
        });
        test("managed config uses local device key", () => {
            string[] lines = Fixture().Split('\n');
            // Substring(13) skips "PrivateKey = ", which is 13 characters. The client-only text is
            // the fixture without that line, as the service would send it.
            string key = lines.Single(line => line.StartsWith("PrivateKey = ")).Substring(13),
                clientOnly = string.Join("\n", lines.Where(line => !line.StartsWith("PrivateKey = ")));
            var assembled = AccessApi.Assemble(clientOnly, key);
            Assert(assembled.Text.Contains("PrivateKey = " + key) && assembled.PeerCount == 1);
        });
        test("server cannot replace local private key", () => {
            // The fixture already carries a PrivateKey, so a server text that includes a key must
            // be refused.
            try { AccessApi.Assemble(Fixture(), Key()); } catch (FormatException) { return; }
            throw new Exception();
        });
        test("managed config rejects hooks", () => {
            string clientOnly = string.Join("\n", Fixture().Split('\n').Where(line => !line.StartsWith("PrivateKey = ")))
                .Replace("[Interface]", "[Interface]\nPostUp = forbidden");
            try { AccessApi.Assemble(clientOnly, Key()); } catch (FormatException) { return; }
            throw new Exception();
        });
        test("managed response size bounded", () => {
            // 60001 characters of blank text must be refused, presumably on length.
            try { AccessApi.Assemble(new string(' ', 60001), Key()); }
            catch (FormatException) { return; }
            throw new Exception();
        });
        test("VPN engine isolated from installed Amnezia", () => {
            // The engine path must sit under the process's Program Files folder. A 32-bit process
            // gets the x86 folder from GetFolderPath.
            Assert(Engine.DirectoryName == Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "BADASS VPN", "Engine"));
        });
        test("installed browser runtime versions recognized", () => {
            // A real dotted version is accepted; all zeros, empty and null are not.
            Assert(InstallPolicy.ValidRuntimeVersion("158.0.4370.45") &&
                !InstallPolicy.ValidRuntimeVersion("0.0.0.0") &&
                !InstallPolicy.ValidRuntimeVersion("") &&
                !InstallPolicy.ValidRuntimeVersion(null));
        });
        test("client requests use modern TLS with certificate validation", () => {
            // Constructing the client is expected to set the process-wide protocol to exactly
            // Tls12, with no other flags. A null validation callback leaves the default
            // certificate checks in place.
            new AccessApi(true);
            Assert(System.Net.ServicePointManager.SecurityProtocol ==
                System.Net.SecurityProtocolType.Tls12 &&
                System.Net.ServicePointManager.ServerCertificateValidationCallback == null);
        });
        test("checkout without a reachable service reports no connection", () => {
            // A proxy on a closed port of this machine makes the first POST fail before any
            // reply, as an unreachable service does.
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            // Port 0 lets the system choose a free port. Stopping the listener leaves nothing
            // listening there, so connections through the proxy are refused.
            listener.Start(); int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port; listener.Stop();
            var proxy = System.Net.WebRequest.DefaultWebProxy;
            // DefaultWebProxy is process-wide, and the finally block restores it so later checks
            // are unaffected. If checkout succeeds, the plain Exception escapes the AccessProblem
            // catch and the check fails.
            System.Net.WebRequest.DefaultWebProxy = new System.Net.WebProxy(System.Net.IPAddress.Loopback.ToString(), port);
            try { new AccessApi(false, false).Checkout("month", "fixture@example.com"); throw new Exception("Checkout succeeded"); }
            catch (AccessProblem problem) { Assert(problem.Message.StartsWith("Нет связи с сервисом.")); }
            finally { System.Net.WebRequest.DefaultWebProxy = proxy; }
        });
        test("brand icon embedded", () => {
            using (var icon = Brand.AppIcon()) Assert(icon.Width > 0 && icon.Height > 0);
        });
        test("public sandbox subscription cannot connect", () => {
            // VPN use needs both active and vpn_available set to true. The test flag is true in
            // all three cases, so it does not decide the result here.
            Assert(!AccessApi.CanUseVpn(new Dictionary<string, object> {
                {"active", true}, {"test", true}, {"vpn_available", false}}));
        });
        test("approved owner sandbox access can connect", () => {
            Assert(AccessApi.CanUseVpn(new Dictionary<string, object> {
                {"active", true}, {"test", true}, {"vpn_available", true}}));
        });
        test("inactive access cannot connect", () => {
            Assert(!AccessApi.CanUseVpn(new Dictionary<string, object> {
                {"active", false}, {"test", true}, {"vpn_available", true}}));
        });
        test("connection animation renders moving waiting frames", () => {
            using (var motion = new ConnectionMotion { Size = new Size(640, 132) }) {
                using (var first = new Bitmap(640, 132))
                using (var second = new Bitmap(640, 132)) {
                    motion.PreviewFrame(ConnectionVisual.Waiting, 0.0f);
                    motion.DrawToBitmap(first, new Rectangle(0, 0, 640, 132));
                    motion.PreviewFrame(ConnectionVisual.Waiting, 0.5f);
                    motion.DrawToBitmap(second, new Rectangle(0, 0, 640, 132));
                    Assert(motion.Phase == ConnectionVisual.Waiting);
                    bool changed = false;
                    // Row 90 is scanned from x=14 to 625, a band 14 pixels inside each edge. One
                    // differing pixel between progress 0 and 0.5 is enough to prove motion.
                    for (int x = 14; x < 626; x++) if (first.GetPixel(x, 90) != second.GetPixel(x, 90)) { changed = true; break; }
                    Assert(changed);
                    motion.SetPhase(ConnectionVisual.Connected);
                    Assert(ConnectionMotion.Title(motion.Phase) == "СЕРВЕР ОТВЕЧАЕТ");
                    // A wait that follows a reply counts its seconds from zero, not from the
                    // first wait.
                    System.Threading.Thread.Sleep(300);
                    motion.SetPhase(ConnectionVisual.Waiting);
                    // Reads the private Stopwatch field by name through reflection. If the field
                    // is renamed, GetField returns null, the call throws and the check fails.
                    var clock = (System.Diagnostics.Stopwatch)typeof(ConnectionMotion).GetField("elapsed",
                        System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(motion);
                    // After a 300 ms sleep, an elapsed time below 300 ms shows that the clock
                    // restarted on the new wait.
                    Assert(clock.ElapsedMilliseconds < 300);
                    motion.SetPhase(ConnectionVisual.Hidden);
                    Assert(motion.Phase == ConnectionVisual.Hidden);
                }
            }
        });
        test("identical locked engine file is skipped without writing", () => {
            // The temp file goes beside the report with a GUID name, so parallel runs do not
            // collide.
            string temp = Path.Combine(Path.GetDirectoryName(reportPath), "locked-engine-" + Guid.NewGuid().ToString("N") + ".tmp");
            byte[] bytes = Encoding.UTF8.GetBytes("official-component-fixture");
            File.WriteAllBytes(temp, bytes);
            try {
                // The expected hash is the lowercase hex SHA-256 of the bytes on disk, 64
                // characters with no dashes.
                string hash; using (var sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
                // FileShare.Read keeps other writers out while the stream is open. With a matching
                // hash, InstallVerified must return false without calling the writer, which counts
                // and throws if reached.
                using (var locked = new FileStream(temp, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                    int writes = 0;
                    bool installed = InstallPolicy.InstallVerified(temp, hash, path => { writes++; throw new IOException("Unexpected write"); });
                    Assert(!installed && writes == 0);
                }
                // After the lock is released, the file still holds exactly the original bytes.
                Assert(File.ReadAllBytes(temp).SequenceEqual(bytes));
            } finally { File.Delete(temp); }
        });
        test("invalid replacement preserves existing component", () => {
            string temp = Path.Combine(Path.GetDirectoryName(reportPath), "component-" + Guid.NewGuid().ToString("N") + ".tmp");
            File.WriteAllText(temp, "original");
            try {
                // The writer puts a replacement whose content does not match the given hash.
                // InstallVerified must throw InvalidDataException and leave "original" on disk.
                try { InstallPolicy.InstallVerified(temp, new string('0', 64), path => File.WriteAllText(path, "bad replacement")); throw new Exception("Invalid replacement accepted"); }
                catch (InvalidDataException) { }
                Assert(File.ReadAllText(temp) == "original");
            } finally { File.Delete(temp); }
        });
        test("AWG3 direct stats tolerate extra protocol fields", () => {
            // The reply is a sequence of key=value lines ended by errno and a blank line. Unknown
            // fields such as protocol_version must be ignored. With now=1000, a handshake time of
            // 999 counts the peer as recent.
            var sample = Engine.ParseUapiStatistics(new StringReader(
                "private_key=SECRET_SENTINEL\nheader_protection_key=SECRET_HEADER\nrekey_after_time=100-120\npublic_key=peer-one\nprotocol_version=3\n" +
                "preshared_key=SECRET_PSK\nrx_bytes=123\ntx_bytes=45\nlast_handshake_time_sec=999\nerrno=0\n\n"), 1000);
            Assert(sample.StatisticsAvailable && sample.SeenPeers == 1 && sample.RecentPeers == 1 && sample.Rx == 123 && sample.Tx == 45);
        });
        test("direct stats separate stale and future peer answers", () => {
            var sample = Engine.ParseUapiStatistics(new StringReader(
                "public_key=one\nlast_handshake_time_sec=819\nrx_bytes=10\npublic_key=two\nlast_handshake_time_sec=1001\nrx_bytes=20\nerrno=0\n\n"), 1000);
            Assert(sample.SeenPeers == 2 && sample.RecentPeers == 0 && sample.Rx == 30);
        });
        test("direct stats require successful complete response", () => {
            // The three replies have a non-zero errno, no blank terminator and no errno line. Each
            // must raise FormatException before the loop moves on.
            foreach (string response in new[] {
                "public_key=one\nerrno=5\n\n",
                "public_key=one\nerrno=0\n",
                "public_key=one\n\n"
            }) {
                try { Engine.ParseUapiStatistics(new StringReader(response), 1000); } catch (FormatException) { continue; }
                throw new Exception();
            }
        });
        test("direct stats reject invalid counters without leaking key data", () => {
            try {
                Engine.ParseUapiStatistics(new StringReader("private_key=DO_NOT_LOG\npublic_key=one\nrx_bytes=-1\nerrno=0\n\n"), 1000);
            }
            catch (FormatException exception) { Assert(!exception.ToString().Contains("DO_NOT_LOG")); return; }
            throw new Exception();
        });
        test("direct stats enforce response line bound", () => {
            // A single line of more than 8200 characters must be refused before the reply is
            // accepted.
            try { Engine.ParseUapiStatistics(new StringReader("private_key=" + new string('x', 8200) + "\nerrno=0\n\n"), 1000); }
            catch (FormatException) { return; }
            throw new Exception();
        });
        test("portable backup recovers encrypted access", () => {
            var secret = Encoding.UTF8.GetBytes("fixture bearer identity and local device key");
            // Encrypts with a password and checks that the plaintext is not readable and that the
            // same password restores it exactly.
            byte[] encrypted = RecoveryBackup.Encrypt(secret, "fixture password 12345");
            Assert(!Encoding.UTF8.GetString(encrypted).Contains("fixture bearer identity"));
            Assert(RecoveryBackup.Decrypt(encrypted, "fixture password 12345").SequenceEqual(secret));
        });
        test("portable backup rejects tampering and wrong passwords", () => {
            var encrypted = RecoveryBackup.Encrypt(Encoding.UTF8.GetBytes("local fixture"), "fixture password 12345");
            try { RecoveryBackup.Decrypt(encrypted, "wrong password 12345"); throw new Exception("Wrong password accepted"); }
            catch (FormatException) { }
            // Flipping one bit at offset 45 must be detected on decryption, just as a wrong
            // password is.
            encrypted[45] ^= 1;
            try { RecoveryBackup.Decrypt(encrypted, "fixture password 12345"); throw new Exception("Tampered file accepted"); }
            catch (FormatException) { }
        });
        test("portable backup uses fresh salt and enforces size limits", () => {
            var secret = Encoding.UTF8.GetBytes("fixture");
            // Two encryptions of the same input under the same password must differ, so each call
            // adds fresh randomness.
            Assert(!RecoveryBackup.Encrypt(secret, "fixture password 12345")
                .SequenceEqual(RecoveryBackup.Encrypt(secret, "fixture password 12345")));
            // 128 × 1024 + 1 = 131073 bytes, one byte over the size limit.
            try { RecoveryBackup.Decrypt(new byte[128 * 1024 + 1], "fixture password 12345"); throw new Exception("Oversized backup accepted"); }
            catch (FormatException) { }
            // A five-character password must be refused when encrypting.
            try { RecoveryBackup.Encrypt(secret, "short"); throw new Exception("Weak password accepted"); }
            catch (FormatException) { }
        });
        report.AppendLine("TOTAL " + passed + " passed; " + failed + " failed. No VPN services installed or modified.");
        // Encoding.UTF8 writes a byte-order mark before the report text.
        File.WriteAllText(reportPath, report.ToString(), Encoding.UTF8);
        return failed == 0 ? 0 : 1;
    }
}
}
