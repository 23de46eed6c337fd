/*
 * Reports whether a server looks reachable by running three probes at once, each capped at 1.8
 * seconds: TCP connects to ports 3389 and 443 and an ICMP ping. An open port counts as online, and
 * when both are open the message names the remote desktop port. Otherwise the ping result decides.
 * A blank host or any thrown error is reported as offline with a message.
 */
using System;
using System.Threading.Tasks;

namespace BraveRen
{
    public class ServerStatusResult
    {
        public bool IsOnline { get; set; }
        public string Message { get; set; }
    }

    public static class NetworkHelper
    {
        private const int TimeoutMilliseconds = 1800;

        public static async Task<ServerStatusResult> CheckServerStatusAsync(string host)
        {
            if (string.IsNullOrWhiteSpace(host))
            {
                return new ServerStatusResult { IsOnline = false, Message = "No server configured" };
            }

            try
            {
                Task<bool> rdpTask = CanConnectAsync(host, 3389, TimeoutMilliseconds);
                Task<bool> httpsTask = CanConnectAsync(host, 443, TimeoutMilliseconds);
                Task<bool> pingTask = CanPingAsync(host, TimeoutMilliseconds);

                // WhenAll returns the results in argument order, so index 0 is port 3389, index 1
                // is port 443 and index 2 is the ping.
                bool[] results = await Task.WhenAll(rdpTask, httpsTask, pingTask).ConfigureAwait(false);

                if (results[0] || results[1])
                {
                    return new ServerStatusResult
                    {
                        IsOnline = true,
                        Message = results[0] ? "Remote desktop online" : "Gateway online"
                    };
                }

                bool isAnswerable = results[2];
                return new ServerStatusResult
                {
                    IsOnline = isAnswerable,
                    Message = isAnswerable ? "Server reachable" : "Service unavailable"
                };
            }
            catch (Exception ex)
            {
                return new ServerStatusResult { IsOnline = false, Message = "Offline (" + ex.Message + ")" };
            }
        }

        private static async Task<bool> CanConnectAsync(string host, int port, int timeoutMilliseconds)
        {
            using (var client = new System.Net.Sockets.TcpClient())
            {
                Task connectTask = client.ConnectAsync(host, port);
                // WhenAny with a delay bounds the wait, because this ConnectAsync overload takes
                // no timeout.
                Task completed = await Task.WhenAny(connectTask, Task.Delay(timeoutMilliseconds)).ConfigureAwait(false);

                if (completed != connectTask)
                {
                    // Closing the socket on timeout ends the pending connect. Awaiting it
                    // afterwards observes its exception, so it is not left unobserved.
                    client.Close();
                    try { await connectTask.ConfigureAwait(false); } catch { }
                    return false;
                }

                try
                {
                    await connectTask.ConfigureAwait(false);
                    return client.Connected;
                }
                catch
                {
                    return false;
                }
            }
        }

        private static async Task<bool> CanPingAsync(string host, int timeoutMilliseconds)
        {
            try
            {
                using (var sender = new System.Net.NetworkInformation.Ping())
                {
                    // Exceptions from name lookup or from the ping itself yield false, the same as
                    // a reply with a failed status.
                    System.Net.NetworkInformation.PingReply reply = await sender.SendPingAsync(host, timeoutMilliseconds).ConfigureAwait(false);
                    return reply != null && reply.Status == System.Net.NetworkInformation.IPStatus.Success;
                }
            }
            catch
            {
                return false;
            }
        }
    }
}
