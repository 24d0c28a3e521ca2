/*
 * Keeps this client's access record in a dictionary that is encrypted for the current Windows user
 * and stored on disk, and exchanges JSON with a remote HTTP service for plans, checkout, order
 * status, subscription status and device provisioning. The public methods that read or change the
 * record hold `gate`, and most changes are written with Save before the following request, so an
 * interrupted purchase can be picked up later. A failed load or save sets `locked`, after which
 * Request and SaveCore refuse to run until a Restore succeeds. The usual order is Checkout, then
 * Refresh to set Active, then Provision, then Saved and IsManaged to track the profile that was
 * written.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace BadassVpn {
    public sealed class AccessApi {
        /// <summary>
        /// The 65536 limit caps both parsed JSON and the raw response text read in Request; 16 caps
        /// nesting depth.
        /// </summary>
        static readonly JavaScriptSerializer JsonCodec = new JavaScriptSerializer { MaxJsonLength = 65536, RecursionLimit = 16 };
        /// <summary>
        /// ServicePointManager is process-wide, so every HttpWebRequest in the process is limited
        /// to TLS 1.2 once this type is first used.
        /// </summary>
        static AccessApi() { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; }
        readonly bool preview;
        readonly object gate = new object();
        readonly string path = Path.Combine(ConfigStore.Folder, "access.v1.dpapi");
        /// <summary>
        /// Holds the keys token, client_id, pending, last_order, device_private_key and
        /// profile_hash; it starts empty when nothing could be loaded.
        /// </summary>
        Dictionary<string, object> state = new Dictionary<string, object>();
        /// <summary>
        /// Set when the stored record could not be read or written; Request and SaveCore then throw
        /// instead of risking an overwrite of unread data.
        /// </summary>
        bool locked;
        public bool Active { get; private set; }

        /// <summary>
        /// A missing key or a non-string value yields "", so callers can test Length without null
        /// checks.
        /// </summary>
        public static string Text(Dictionary<string, object> data, string key) { object value; return data.TryGetValue(key, out value) ? (value as string ?? "") : ""; }
        /// <summary>
        /// Only a real boolean true counts; a string "true" or a number yields false.
        /// </summary>
        public static bool Flag(Dictionary<string, object> data, string key) { object value; return data.TryGetValue(key, out value) && value is bool && (bool)value; }
        /// <summary>
        /// A plan that is active and not marked test is usable; a test plan is usable only if
        /// vpn_available is also true, e.g. active=true, test=true, vpn_available=false gives
        /// false.
        /// </summary>
        public static bool CanUseVpn(Dictionary<string, object> access) { return Flag(access, "active") && (Flag(access, "vpn_available") || !Flag(access, "test")); }
        /// <summary>
        /// Returns null both when the key is absent and when its value is not a JSON object.
        /// </summary>
        public static Dictionary<string, object> Object(Dictionary<string, object> data, string key) { object value; return data.TryGetValue(key, out value) ? value as Dictionary<string, object> : null; }
        public AccessApi(bool preview) : this(preview, true) { }
        /// <summary>
        /// Preview instances, or those built with loadStoredState false, keep the empty record and
        /// never touch the file.
        /// </summary>
        internal AccessApi(bool preview, bool loadStoredState) {
            this.preview = preview;
            if (preview || !loadStoredState) { return; }
            try {
                if (File.Exists(path)) {
                    // Files over 100000 bytes or reparse points raise an exception, which the
                    // catch below turns into locked.
                    if (new FileInfo(path).Length > 100000 || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) { throw new IOException(); }
                    var encrypted = File.ReadAllBytes(path);
                    var plain = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
                    // The strict UTF-8 decoder throws on invalid bytes, and the cast fails if the
                    // top level is not a JSON object; either way the plaintext is wiped and the
                    // instance locks.
                    try { state = (Dictionary<string, object>)JsonCodec.DeserializeObject(new UTF8Encoding(false, true).GetString(plain)); }
                    finally { Array.Clear(plain, 0, plain.Length); }
                }
            } catch { locked = true; }
        }
        void Save() {
            try { SaveCore(); }
            catch { locked = true; Active = false; throw new AccessProblem("Не удалось сохранить данные доступа. Не оплачивайте покупку повторно."); }
        }
        void SaveCore() {
            if (locked || preview) { throw new AccessProblem("Хранилище доступа недоступно."); }
            ConfigStore.SecureFolder();
            var text = Encoding.UTF8.GetBytes(JsonCodec.Serialize(state));
            byte[] encrypted;
            try { encrypted = ProtectedData.Protect(text, null, DataProtectionScope.CurrentUser); }
            finally { Array.Clear(text, 0, text.Length); }
            // The temporary file sits in the same folder as the target so that File.Replace and
            // File.Move stay on one volume; CreateNew fails instead of reusing an existing name.
            var temporary = Path.Combine(ConfigStore.Folder, Guid.NewGuid().ToString("N") + ".tmp");
            try {
                using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                    // Flush(true) pushes the bytes to disk before the swap, so the replaced file
                    // is never partly written.
                    stream.Write(encrypted, 0, encrypted.Length); stream.Flush(true);
                }
                // Replace swaps over an existing record; Move covers the first save. The finally
                // removes the temporary file if either step threw.
                if (File.Exists(path)) { File.Replace(temporary, path, null); } else { File.Move(temporary, path); }
            } finally { if (File.Exists(temporary)) { File.Delete(temporary); } }
        }
        Dictionary<string, object> Request(string method, string route, Dictionary<string, object> body, bool auth) {
            if (preview || locked) { throw new AccessProblem("Сервис доступа недоступен."); }
            // The route must be lowercase letters, optionally followed by one 36-character segment
            // of hex digits and dashes, e.g. "orders/" plus a GUID; anything else, including an
            // odd last_order, raises ArgumentException before any network use.
            if (!Regex.IsMatch(route, @"\A[a-z]+(?:/[a-f0-9-]{36})?\z")) { throw new ArgumentException(); }
            var request = (HttpWebRequest)WebRequest.Create("https://access.example/badass/api/" + route);
            request.Method = method; request.Timeout = 45000; request.ReadWriteTimeout = 45000;
            // A 3xx reply is not followed; it fails below either as an unparseable body or as a
            // non-2xx status.
            request.AllowAutoRedirect = false;
            request.Accept = "application/json";
            if (auth) { request.Headers["Authorization"] = "Bearer " + Text(state, "token"); }
            HttpWebResponse response;
            try {
                if (body != null) {
                    var bytes = Encoding.UTF8.GetBytes(JsonCodec.Serialize(body));
                    request.ContentType = "application/json; charset=utf-8";
                    request.ContentLength = bytes.Length;
                    using (var stream = request.GetRequestStream()) { stream.Write(bytes, 0, bytes.Length); }
                }
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException failure) {
                // HTTP error statuses arrive as WebException with a Response, which is read like a
                // success so the service's error text can be shown; only failures with no response
                // end here.
                response = failure.Response as HttpWebResponse;
                if (response == null) {
                    throw new AccessProblem(failure.Status == WebExceptionStatus.SecureChannelFailure || failure.Status == WebExceptionStatus.TrustFailure
                        ? "Не удалось установить защищённое соединение. Проверьте дату Windows и обновите BADASS VPN."
                        : "Нет связи с сервисом. Нажмите «Проверить статус». Уже оплаченный заказ не оплачивайте повторно.");
                }
            }
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) {
                var buffer = new char[4096]; var builder = new StringBuilder(); int read;
                while ((read = reader.Read(buffer, 0, buffer.Length)) > 0) {
                    // The body is capped at the serializer's MaxJsonLength in characters.
                    if (builder.Length + read > JsonCodec.MaxJsonLength) { throw new AccessProblem("Некорректный ответ сервиса."); }
                    builder.Append(buffer, 0, read);
                }
                Dictionary<string, object> data;
                // A body that is not JSON, or whose top level is not an object, fails the cast and
                // is reported as the service being unavailable.
                try { data = (Dictionary<string, object>)JsonCodec.DeserializeObject(builder.ToString()); }
                catch { throw new AccessProblem("Сервис временно недоступен."); }
                // For example, a 402 reply with {"error":"x"} throws AccessProblem("x"), while an
                // empty error field gives the generic message.
                if ((int)response.StatusCode < 200 || (int)response.StatusCode >= 300) { throw new AccessProblem(Text(data, "error").Length > 0 ? Text(data, "error") : "Запрос не выполнен."); }
                return data;
            }
        }
        public Dictionary<string, object> Plans() { lock (gate) { return Request("GET", "plans", null, false); } }
        public Dictionary<string, object> Pending() {
            // Returns a shallow copy so callers cannot add or remove keys in the stored pending
            // entry.
            lock (gate) { var pending = Object(state, "pending"); return pending == null ? null : new Dictionary<string, object>(pending); }
        }
        public byte[] Backup(string password) {
            lock (gate) {
                if (locked || Text(state, "token").Length < 30) { throw new AccessProblem("Сначала оформите подписку или восстановите доступ."); }
                // The whole record, including any device private key, is serialized; only the
                // password-encrypted blob leaves this method, and the plaintext bytes are wiped.
                var json = Encoding.UTF8.GetBytes(JsonCodec.Serialize(state));
                try { return RecoveryBackup.Encrypt(json, password); }
                finally { Array.Clear(json, 0, json.Length); }
            }
        }
        public void Restore(byte[] data, string password) {
            lock (gate) {
                byte[] json;
                try { json = RecoveryBackup.Decrypt(data, password); }
                catch { throw new AccessProblem("Неверный пароль или повреждённый файл доступа."); }
                Dictionary<string, object> imported;
                try {
                    imported = (Dictionary<string, object>)JsonCodec.DeserializeObject(new UTF8Encoding(false, true).GetString(json));
                    Guid ignoredId;
                    // An import is accepted only with a GUID client_id, a token of 30 to 100
                    // URL-safe characters and, if present, a Base64 device key of exactly 32
                    // bytes; bad Base64, a failed cast and these checks all surface as the same
                    // AccessProblem.
                    if (!Guid.TryParse(Text(imported, "client_id"), out ignoredId) || !Regex.IsMatch(Text(imported, "token"), @"\A[A-Za-z0-9_-]{30,100}\z")) { throw new FormatException(); }
                    var privateKey = Text(imported, "device_private_key");
                    if (privateKey.Length > 0 && Convert.FromBase64String(privateKey).Length != 32) { throw new FormatException(); }
                } catch { throw new AccessProblem("Файл не содержит корректного доступа BADASS."); }
                finally { Array.Clear(json, 0, json.Length); }
                // locked is cleared so Save can run even after a failed load; if Save throws, the
                // previous record and lock state come back. Active is reset so a Refresh is needed
                // before Provision.
                var previous = state; var oldLocked = locked;
                try { state = imported; locked = false; Save(); Active = false; }
                catch { state = previous; locked = oldLocked; throw; }
            }
        }
        public Dictionary<string, object> Checkout(string plan, string email) {
            lock (gate) {
                if (!state.ContainsKey("token")) {
                    // The first checkout registers a client, and its token is saved before any
                    // purchase request is sent.
                    var client = Request("POST", "clients", new Dictionary<string, object>(), false);
                    state["token"] = Text(client, "token"); state["client_id"] = Text(client, "client_id"); Save();
                }
                var pending = Object(state, "pending");
                // Only one purchase can be open: a different plan or trimmed email throws while
                // pending exists, e.g. pending plan "m" rejects Checkout("y", ...).
                if (pending != null && (Text(pending, "plan_id") != plan || Text(pending, "email") != email.Trim())) {
                    throw new AccessProblem("Сначала проверьте незавершённую оплату или продолжите прежний платёж.");
                }
                if (pending == null) {
                    // The request_id is created once and saved before sending, so a retry after a
                    // lost reply resends the same pending entry with the same id.
                    pending = new Dictionary<string, object> { {"plan_id", plan}, {"email", email.Trim()}, {"request_id", Guid.NewGuid().ToString()} };
                    state["pending"] = pending; Save();
                }
                var response = Request("POST", "checkout", pending, true);
                // last_order is overwritten on every checkout reply and becomes "" if the reply
                // has no order_id.
                state["last_order"] = Text(response, "order_id");
                // Pending is dropped only for final outcomes; any other status keeps it so a later
                // Checkout or Refresh can resume it.
                if (Text(response, "status") == "succeeded" || Text(response, "status") == "canceled") { state.Remove("pending"); }
                Save();
                return response;
            }
        }
        public Dictionary<string, object> Refresh() {
            lock (gate) {
                if (locked) { throw new AccessProblem("Не удалось открыть хранилище. Не оплачивайте доступ повторно."); }
                // Without a token no request is made, Active is left as it was, and an inactive,
                // non-test answer is returned.
                if (!state.ContainsKey("token")) { return new Dictionary<string, object> { {"active", false}, {"test", false} }; }
                var order = Text(state, "last_order");
                if (order.Length > 0) {
                    var response = Request("GET", "orders/" + order, null, true);
                    var status = Text(response, "status");
                    // A final status or mode_changed clears pending; mode_changed also drops
                    // last_order so later refreshes skip the order lookup. The record is saved
                    // only when one of these changed it.
                    if (status == "succeeded" || status == "canceled" || Flag(response, "mode_changed")) {
                        state.Remove("pending");
                        if (Flag(response, "mode_changed")) { state.Remove("last_order"); }
                        Save();
                    }
                }
                // The subscription is queried on every refresh, and Active is recomputed from that
                // answer alone.
                var access = Request("GET", "subscription", null, true);
                Active = CanUseVpn(access);
                return access;
            }
        }
        /// <summary>
        /// Derives the public key by piping the private key into Engine.Wg with the pubkey
        /// argument, so the key never appears on a command line.
        /// </summary>
        static string PublicKey(string privateKey) {
            var info = new ProcessStartInfo(Engine.Wg, "pubkey") {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var process = Process.Start(info)) {
                // Both output streams are drained asynchronously before writing, so a full pipe
                // buffer cannot stall the child; the child is killed after 5 seconds.
                var output = process.StandardOutput.ReadToEndAsync();
                var error = process.StandardError.ReadToEndAsync();
                process.StandardInput.WriteLine(privateKey); process.StandardInput.Close();
                if (!process.WaitForExit(5000)) { try { process.Kill(); } catch { } throw new AccessProblem("Не удалось подготовить ключ устройства."); }
                // Waiting for the reads after exit ensures output.Result holds the complete text.
                Task.WaitAll(output, error);
                if (process.ExitCode != 0) { throw new AccessProblem("Не удалось подготовить ключ устройства."); }
                return output.Result.Trim();
            }
        }
        public SafeConfig Provision() {
            string privateKey, publicKey;
            lock (gate) {
                // Active becomes true only in Refresh, so Provision requires a successful
                // subscription check first.
                if (!Active) { throw new AccessProblem("Сначала проверьте подписку."); }
                if (!Engine.Available) { throw new AccessProblem("Переустановите BADASS VPN: компонент VPN не найден."); }
                if (!state.ContainsKey("device_private_key")) {
                    // The private key is generated once and persisted before the request, so later
                    // provisions reuse the same key pair.
                    state["device_private_key"] = Engine.Run(Engine.Wg, "genkey", 5000).Trim(); Save();
                }
                privateKey = Text(state, "device_private_key");
                publicKey = PublicKey(privateKey);
                var response = Request("POST", "provision", new Dictionary<string, object> { {"public_key", publicKey} }, true);
                return Assemble(Text(response, "config_without_private_key"), privateKey);
            }
        }
        /// <summary>
        /// Rejects replies over 60000 UTF-8 bytes or with any PrivateKey line, and keys that are
        /// not 32 Base64 bytes, then inserts the key after the first [Interface] header only. E.g.
        /// "[Interface]\nAddress = X" becomes "[Interface]\nPrivateKey = K\n\nAddress = X".
        /// </summary>
        public static SafeConfig Assemble(string response, string privateKey) {
            if (Encoding.UTF8.GetByteCount(response) > 60000 || Regex.IsMatch(response, @"^\s*PrivateKey\s*=", RegexOptions.IgnoreCase | RegexOptions.Multiline)) { throw new FormatException(); }
            if (Convert.FromBase64String(privateKey).Length != 32) { throw new FormatException(); }
            var header = new Regex(@"^\[Interface\]\s*$", RegexOptions.IgnoreCase | RegexOptions.Multiline);
            if (!header.IsMatch(response)) { throw new FormatException(); }
            return ConfigParser.Parse(header.Replace(response, match => "[Interface]\nPrivateKey = " + privateKey + "\n", 1));
        }
        /// <summary>
        /// SHA-256 of the config text, Base64-encoded, identifies a profile without storing its
        /// key.
        /// </summary>
        static string Fingerprint(SafeConfig config) { using (var hash = SHA256.Create()) { return Convert.ToBase64String(hash.ComputeHash(Encoding.UTF8.GetBytes(config.Text))); } }
        public void Saved(SafeConfig config) { lock (gate) { state["profile_hash"] = Fingerprint(config); Save(); } }
        /// <summary>
        /// A null config, or a record with no stored hash, gives false, since "" never equals a
        /// 44-character Base64 hash.
        /// </summary>
        public bool IsManaged(SafeConfig config) { lock (gate) { return config != null && Text(state, "profile_hash") == Fingerprint(config); } }
    }
}
