/*
 * Controls a tunnel service run by the engine executables in DirectoryName and reports its status.
 * Connect, Disconnect and RemoveOwnService all start from ServiceState, which reports a known
 * state only when the service's registry ImagePath mentions ConfigStore.PathName. Installation and
 * removal go through the engine executable via Run, and the start type is set with sc.exe. Poll
 * queries the running tunnel over a named pipe and builds a Snapshot with ParseUapiStatistics;
 * ParseStatistics builds the same kind of Snapshot from whitespace-separated text.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using System.IO.Pipes;
using System.ServiceProcess;
using System.Text;
using System.Threading.Tasks;

namespace BadassVpn
{
    /// <summary>
    /// Status from one poll; the counters mean something only when StatisticsAvailable is true.
    /// </summary>
    public sealed class Snapshot
    {
        public TunnelState State;
        /// <summary>
        /// Rx and Tx are byte totals summed over all peers.
        /// </summary>
        public long Rx;
        public long Tx;
        /// <summary>
        /// Peers whose last handshake is at most 180 seconds before the poll time.
        /// </summary>
        public int RecentPeers;
        public int SeenPeers;
        public bool HasHandshake;
        public bool StatisticsAvailable;
    }

    public static class Engine
    {
        public const string ServiceName = "AmneziaWGTunnel$BadassVPN";
        public static string DirectoryName
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "BADASS VPN", "Engine"); }
        }
        public static string WireGuard { get { return Path.Combine(DirectoryName, "amneziawg.exe"); } }
        public static string Wg { get { return Path.Combine(DirectoryName, "awg.exe"); } }
        /// <summary>
        /// True only when both executables exist and the main one reports file version 3.1 or
        /// higher: 3.0 fails, while 3.1 and 4.0 pass.
        /// </summary>
        public static bool Available
        {
            get
            {
                if (!File.Exists(WireGuard) || !File.Exists(Wg))
                    return false;
                FileVersionInfo version = FileVersionInfo.GetVersionInfo(WireGuard);
                return version.FileMajorPart > 3 ||
                    (version.FileMajorPart == 3 && version.FileMinorPart >= 1);
            }
        }

        /// <summary>
        /// Wraps a value in double quotes for a command line and refuses values that would break
        /// out of them: an embedded quote, a line break, or a trailing backslash that would escape
        /// the closing quote.
        /// </summary>
        public static string Quote(string value)
        {
            if (value.IndexOf('"') >= 0 || value.IndexOf('\n') >= 0 ||
                value.IndexOf('\r') >= 0 || value.EndsWith(@"\", StringComparison.Ordinal))
                throw new ArgumentException();
            return "\"" + value + "\"";
        }

        /// <summary>
        /// Starts the program without a window and reads stdout and stderr asynchronously so
        /// neither pipe fills and stalls the child, waiting up to timeout milliseconds. On timeout
        /// the process is killed and TimeoutException thrown; a non-zero exit code throws
        /// InvalidOperationException; otherwise stdout is returned.
        /// </summary>
        public static string Run(string executable, string arguments, int timeout)
        {
            ProcessStartInfo info = new ProcessStartInfo(executable, arguments);
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            using (Process process = Process.Start(info))
            {
                Task<string> output = process.StandardOutput.ReadToEndAsync();
                Task<string> error = process.StandardError.ReadToEndAsync();
                if (!process.WaitForExit(timeout))
                {
                    try { process.Kill(); } catch {}
                    throw new System.TimeoutException();
                }
                // The reads are awaited after exit so the returned output is complete.
                Task.WaitAll(output, error);
                if (process.ExitCode != 0)
                    throw new InvalidOperationException("VPN command failed");
                return output.Result;
            }
        }

        /// <summary>
        /// Maps the tunnel service's status to TunnelState. When the service's registry key exists
        /// but its ImagePath does not contain the stored config path, the service is reported as
        /// Unknown rather than by its status.
        /// </summary>
        public static TunnelState ServiceState()
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\AmneziaWGTunnel$BadassVPN"))
                    if (key != null)
                    {
                        string imagePath = key.GetValue("ImagePath", "").ToString();
                        if (imagePath.IndexOf(ConfigStore.PathName,
                                StringComparison.OrdinalIgnoreCase) < 0)
                            return TunnelState.Unknown;
                    }
                using (ServiceController controller =
                    new ServiceController(ServiceName))
                    switch (controller.Status)
                    {
                    case ServiceControllerStatus.Running:
                        return TunnelState.Running;
                    case ServiceControllerStatus.StartPending:
                        return TunnelState.Starting;
                    case ServiceControllerStatus.StopPending:
                        return TunnelState.Stopping;
                    case ServiceControllerStatus.Stopped:
                        return TunnelState.Down;
                    default:
                        return TunnelState.Unknown;
                    }
            }
            catch (InvalidOperationException exception)
            {
                Win32Exception win32 = exception.InnerException as Win32Exception;
                // Native error 1060 from the service lookup counts as Down; any other error, and
                // any other exception type, yields Unknown.
                if (win32 != null && win32.NativeErrorCode == 1060)
                    return TunnelState.Down;
                return TunnelState.Unknown;
            }
            catch
            {
                return TunnelState.Unknown;
            }
        }

        /// <summary>
        /// Needs the engine and a stored config, and refuses to go on while a service named
        /// WireGuardTunnel$BadassVPN exists and is not stopped. It returns at once when already
        /// Running and throws for any state other than Down; otherwise it starts the existing
        /// service or installs one from the stored file.
        /// </summary>
        public static void Connect()
        {
            if (!Available || !File.Exists(ConfigStore.PathName))
                throw new InvalidOperationException();
            using (ServiceController wireGuard =
                new ServiceController("WireGuardTunnel$BadassVPN"))
            {
                try
                {
                    if (wireGuard.Status != ServiceControllerStatus.Stopped)
                        throw new IOException("Previous tunnel is active");
                }
                catch (InvalidOperationException exception)
                {
                    // Error 1060 on that other service is accepted here; any other lookup failure
                    // is rethrown.
                    Win32Exception win32 = exception.InnerException as Win32Exception;
                    if (win32 == null || win32.NativeErrorCode != 1060)
                        throw;
                }
            }
            TunnelState stored = ServiceState();
            if (stored == TunnelState.Running)
                return;
            if (stored != TunnelState.Down)
                throw new InvalidOperationException();
            bool installed;
            using (ServiceController probe = new ServiceController(ServiceName))
                try { bool ignored = probe.Status == ServiceControllerStatus.Stopped;
                    installed = true; }
                catch (InvalidOperationException) { installed = false; }
            if (installed)
            {
                using (ServiceController controller = new ServiceController(ServiceName))
                {
                    controller.Start();
                    controller.WaitForStatus(ServiceControllerStatus.Running,
                        TimeSpan.FromSeconds(25));
                }
            }
            else
            {
                // With no service present, the engine executable creates it from the stored config
                // path, within 35 seconds.
                Run(WireGuard, "/installtunnelservice " + Quote(ConfigStore.PathName), 35000);
            }
            try
            {
                // The start type is set to manual after either branch; if that fails, Disconnect
                // is tried and the original error rethrown, so a failed Connect does not leave the
                // tunnel running.
                Run(Path.Combine(Environment.SystemDirectory, "sc.exe"),
                    "config " + Quote(ServiceName) + " start= demand", 10000);
            }
            catch
            {
                try { Disconnect(); } catch {}
                throw;
            }
        }

        /// <summary>
        /// Does nothing when ServiceState reports Down; otherwise stops the service unless it is
        /// already stopped, waiting up to 25 seconds.
        /// </summary>
        public static void Disconnect()
        {
            TunnelState state = ServiceState();
            if (state == TunnelState.Down)
                return;
            using (ServiceController controller = new ServiceController(ServiceName))
            {
                if (controller.Status != ServiceControllerStatus.Stopped)
                {
                    controller.Stop();
                    controller.WaitForStatus(ServiceControllerStatus.Stopped,
                        TimeSpan.FromSeconds(25));
                }
            }
        }

        /// <summary>
        /// Uninstalls only when ServiceState reports Down, so a running service or one whose
        /// ImagePath does not match raises InvalidOperationException. Nothing happens when the
        /// engine is missing or no service is installed.
        /// </summary>
        public static void RemoveOwnService()
        {
            TunnelState state = ServiceState();
            if (state != TunnelState.Down)
                throw new InvalidOperationException();
            if (Available)
            {
                bool installed;
                using (ServiceController controller =
                    new ServiceController(ServiceName))
                    try { bool ignored = controller.Status == ServiceControllerStatus.Stopped;
                        installed = true; }
                    catch (InvalidOperationException) { installed = false; }
                if (installed)
                    Run(WireGuard, "/uninstalltunnelservice BadassVPN", 15000);
            }
        }

        /// <summary>
        /// Each non-empty transfer line needs three fields with non-negative counts in the second
        /// and third; each non-empty handshake line needs two fields with a non-negative timestamp.
        /// With now = 1000, a stamp of 900 is recent (100 &lt;= 180), 700 is not, 0 counts as seen
        /// with no handshake, and a stamp after now is not recent.
        /// </summary>
        public static Snapshot ParseStatistics(string transfer, string handshake, long now)
        {
            Snapshot result = new Snapshot();
            result.State = TunnelState.Running;
            result.StatisticsAvailable = true;
            foreach (string raw in transfer.Split('\n'))
            {
                string[] part = raw.Trim().Split(new[] { '\t', ' ' },
                    StringSplitOptions.RemoveEmptyEntries);
                if (part.Length == 0)
                    continue;
                long rx;
                long tx;
                if (part.Length != 3 || !long.TryParse(part[1], out rx) ||
                    !long.TryParse(part[2], out tx) || rx < 0 || tx < 0)
                    throw new FormatException();
                // checked turns an overflowing sum into OverflowException instead of wrapping.
                result.Rx = checked(result.Rx + rx);
                result.Tx = checked(result.Tx + tx);
            }
            foreach (string raw in handshake.Split('\n'))
            {
                string[] part = raw.Trim().Split(new[] { '\t', ' ' },
                    StringSplitOptions.RemoveEmptyEntries);
                if (part.Length == 0)
                    continue;
                long stamp;
                if (part.Length != 2 || !long.TryParse(part[1], out stamp) || stamp < 0)
                    throw new FormatException();
                result.SeenPeers++;
                if (stamp > 0)
                    result.HasHandshake = true;
                if (stamp > 0 && now - stamp >= 0 && now - stamp <= 180)
                    result.RecentPeers++;
            }
            return result;
        }

        /// <summary>
        /// Returns MissingEngine, or any state other than Running, without touching the pipe. When
        /// running, it sends "get=1" and a blank line and parses the reply on a worker task limited
        /// to 3 seconds. Any failure, from connecting through parsing, becomes a Snapshot with the
        /// current state and StatisticsAvailable false.
        /// </summary>
        public static Snapshot Poll()
        {
            if (!Available)
                return new Snapshot { State = TunnelState.MissingEngine };
            TunnelState state = ServiceState();
            if (state != TunnelState.Running)
                return new Snapshot { State = state };
            try
            {
                using (NamedPipeClientStream pipe = new NamedPipeClientStream(".",
                    @"ProtectedPrefix\Administrators\AmneziaWG\BadassVPN",
                    PipeDirection.InOut))
                {
                    pipe.Connect(1500);
                    byte[] request = Encoding.ASCII.GetBytes("get=1\n\n");
                    pipe.Write(request, 0, request.Length);
                    pipe.Flush();
                    // leaveOpen is true so disposing the reader does not close the pipe, which the
                    // outer using owns.
                    using (StreamReader reader = new StreamReader(
                        pipe, Encoding.UTF8, false, 4096, true))
                    {
                        Task<Snapshot> parse = Task.Run(delegate() {
                            return ParseUapiStatistics(reader,
                                DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                        });
                        try
                        {
                            // A read can block for as long as the other end stays silent, so the
                            // wait is bounded and the pipe is disposed on timeout, closing it
                            // under a worker still reading.
                            if (!parse.Wait(3000))
                            {
                                pipe.Dispose();
                                throw new System.TimeoutException();
                            }
                            return parse.GetAwaiter().GetResult();
                        }
                        finally
                        {
                            // Observes the task's exception if it faults later, including after a
                            // timeout, so the exception does not go unobserved.
                            parse.ContinueWith(failed => { GC.KeepAlive(failed.Exception); },
                                TaskContinuationOptions.OnlyOnFaulted);
                        }
                    }
                }
            }
            catch
            {
                return new Snapshot { State = ServiceState(), StatisticsAvailable = false };
            }
        }

        /// <summary>
        /// Reads key=value lines up to an empty line; the reply must carry errno=0 exactly once.
        /// Each public_key line starts a new peer and flushes the previous one. rx_bytes, tx_bytes
        /// and last_handshake_time_sec count only inside a peer, and other keys are checked for
        /// shape and otherwise ignored.
        /// </summary>
        public static Snapshot ParseUapiStatistics(TextReader reader, long now)
        {
            Snapshot result = new Snapshot();
            result.State = TunnelState.Running;
            result.StatisticsAvailable = true;
            bool peer = false;
            bool terminated = false;
            bool errnoFound = false;
            long rx = 0;
            long tx = 0;
            long stamp = 0;
            int bytes = 0;
            int lines = 0;
            // Adds the current peer's counters to the totals and does nothing before the first
            // public_key. More than 1024 peers throws; recent means a handshake no older than 180
            // seconds and not in the future.
            Action flush = delegate() {
                if (!peer)
                    return;
                result.Rx = checked(result.Rx + rx);
                result.Tx = checked(result.Tx + tx);
                result.SeenPeers++;
                if (result.SeenPeers > 1024)
                    throw new FormatException();
                if (stamp > 0)
                    result.HasHandshake = true;
                if (stamp > 0 && now >= stamp && now - stamp <= 180)
                    result.RecentPeers++;
            };
            while (true)
            {
                StringBuilder line = new StringBuilder();
                int value;
                while ((value = reader.Read()) >= 0 && value != '\n')
                {
                    // Limits are 1 MiB of characters over the whole reply and 8192 per line; CR is
                    // dropped so CRLF lines parse like LF.
                    if (++bytes > 1024 * 1024 || line.Length >= 8192)
                        throw new FormatException();
                    if (value != '\r')
                        line.Append((char)value);
                }
                // At most 10000 lines, counting the blank line that ends the reply.
                if (++lines > 10000)
                    throw new FormatException();
                if (line.Length == 0)
                {
                    // A blank line cut off by end of stream leaves terminated false, which the
                    // check after the loop refuses.
                    terminated = value == '\n';
                    break;
                }
                // Do not accept an unterminated UAPI reply as a complete state.
                if (value < 0)
                    throw new FormatException();
                int split = -1;
                for (int i = 0; i < line.Length; i++)
                    if (line[i] == '=')
                    {
                        split = i;
                        break;
                    }
                // A split below 1 refuses lines with no "=" or with an empty key.
                if (split < 1)
                    throw new FormatException();
                string key = line.ToString(0, split);
                if (key == "public_key")
                {
                    flush();
                    peer = true;
                    // Counters are reset so a peer missing a field adds 0 for it rather than the
                    // previous peer's value.
                    rx = tx = stamp = 0;
                }
                else if (key == "errno" || (peer && (key == "rx_bytes" || key == "tx_bytes" ||
                    key == "last_handshake_time_sec")))
                {
                    long parsed;
                    if (!long.TryParse(line.ToString(split + 1, line.Length - split - 1),
                        out parsed) || parsed < 0)
                        throw new FormatException();
                    // errno must be 0 and may appear only once.
                    if (key == "errno")
                    {
                        if (parsed != 0 || errnoFound)
                            throw new FormatException();
                        errnoFound = true;
                    }
                    else if (key == "rx_bytes")
                        rx = parsed;
                    else if (key == "tx_bytes")
                        tx = parsed;
                    else
                        stamp = parsed;
                }
                line.Clear();
            }
            if (!terminated || !errnoFound)
                throw new FormatException();
            // The last peer has no following public_key to flush it, so it is flushed here.
            flush();
            return result;
        }
    }
}
