using Newtonsoft.Json;
using Sockets.Plugin;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Melderio.JsonRpc
{
    public static class WaitHandleExtensions
    {
        /// <summary>
        /// Converts a <see cref="WaitHandle"/> into a
        /// <see cref="Task"/>.
        /// </summary>
        /// <param name="handle">The handle to be converted.</param>
        /// <remarks>
        /// Registered wait handles are a finite resource.
        /// This uses
        /// <see cref="ThreadPool.RegisterWaitForSingleObject"/>.
        /// </remarks>
        /// <returns>
        /// A <see cref="Task"/> that is completed when the handle is signaled.
        /// </returns>
        public static Task AsTask(this WaitHandle handle)
        {
            return AsTask(handle, Timeout.InfiniteTimeSpan);
        }

        /// <summary>
        /// Converts a <see cref="WaitHandle"/> into a <see cref="Task"/>.
        /// </summary>
        /// <param name="handle">The wait handle.</param>
        /// <param name="timeout">
        /// The timeout.
        /// Use <see cref="Timeout.InfiniteTimeSpan"/> to specify no timeout.
        /// </param>
        /// <returns>
        /// A <see cref="Task"/> that is completed
        /// when the handle is signalled or the timeout expires.
        /// </returns>
        public static Task AsTask(this WaitHandle handle, TimeSpan timeout)
        {
            // The registered callback runs once. On timeout the task is cancelled, so awaiting it
            // throws instead of returning.
            var tcs = new TaskCompletionSource<object>();
            var registration = ThreadPool.RegisterWaitForSingleObject(
                handle,
                (state, timedOut) =>
                {
                    var localTcs = (TaskCompletionSource<object>)state;
                    if (timedOut)
                        localTcs.TrySetCanceled();
                    else
                        localTcs.TrySetResult(null);
                },
                tcs,
                timeout,
                executeOnlyOnce: true);
            // The registration is released when the task finishes either way, since registered
            // waits are a limited resource.
            tcs.Task.ContinueWith(
                (_, state) => ((RegisteredWaitHandle)state).Unregister(null),
                registration,
                TaskScheduler.Default);
            return tcs.Task;
        }
    }

    /// <summary>
    /// Sends JSON-RPC over a raw TCP socket. The stream is framed by brace counting, with no
    /// delimiter. Each Invoke connects when needed and disconnects afterwards.
    /// </summary>
    public class JsonRpcTcpClient : JsonRpcClient, IDisposable
    {
        /// <summary>
        /// Static counter shared by all instances. It replaces GUID ids with "1", "2" and so on.
        /// </summary>
        private static int idCtr = 1;

        /// <summary>
        /// The remote IP address and port number to connect to
        /// </summary>
        /// <value>An IP address endpoint including IP address and port number</value>
        public IPEndPoint Endpoint { get; private set; }

        /// <summary>
        /// Parser state carried across reads, because a single JSON value may arrive split over
        /// several 256-byte chunks.
        /// </summary>
        private int json_depth;
        private char json_in_char;
        private char json_out_char;
        private bool in_quotes;
        private StringWriter json_buf;
        protected TcpSocketClient client;
        private List<JsonRpcRequestWaiter> requests = new List<JsonRpcRequestWaiter>();

        /// <param name="endpoint">An IP address endpoint including IP address and port number</param>
        public JsonRpcTcpClient(IPEndPoint endpoint)
        {
            Endpoint = endpoint;
        }

        /// <param name="addr">the remote IP address</param>
        /// <param name="port">the remote port number</param>
        public JsonRpcTcpClient(string addr, int port)
        {
            Endpoint = new IPEndPoint(IPAddress.Parse(addr), port);
        }

        /// <summary>
        /// Close the connection. This function frees resources related to the TCP connection and is required for proper garbage collection.
        /// </summary>
        /// <returns>An asynchronous Task</returns>
        public async Task Disconnect()
        {
            if (client != null)
            {
                await client.DisconnectAsync();
                client.Dispose();
                client = null;
            }
        }

        /// <summary>
        /// resets JSON response parser state
        /// </summary>
        private void resetParser()
        {
            json_depth = 0;
            json_in_char = '\0';
            json_out_char = '\0';
            in_quotes = false;
            json_buf = new StringWriter();
        }

        /// <summary>
        /// Runs on a long-running task because the blocking Read would otherwise tie up a pool
        /// thread. The loop stops after delivering one matched response, or when the peer closes
        /// the connection.
        /// </summary>
        private void startRecv()
        {
            Task.Factory.StartNew(async () =>
            {
                resetParser();
                try
                {
                    for (; ; )
                    {
                        var buf = new byte[256];
                        var recv = client.ReadStream.Read(buf, 0, buf.Length);
                        // A read of zero bytes means the peer closed the connection.
                        if (recv <= 0)
                        {
                            await Disconnect();
                            break;
                        }

                        String resp_json = parseResponse(buf, recv);
                        if (resp_json != null)
                        {
                            // The state is reset before the next value, so any bytes after the
                            // closing bracket in this chunk are not carried over.
                            resetParser();
                            JsonRpcResponse<object> resp = await Deserialize<object>(resp_json);

                            JsonRpcRequestWaiter reqWaiter = null;
                            lock (requests)
                            foreach (JsonRpcRequestWaiter w in requests)
                            {
                                if (w.Request.Id.Value.Equals(resp.Id))
                                {
                                    reqWaiter = w;
                                    break;
                                }
                            }

                            // A response with no matching waiter is skipped and reading continues.
                            if (reqWaiter == null)
                            {
                                continue;
                            }

                            reqWaiter.ResponseJson = resp_json;
                            lock (requests) requests.Remove(reqWaiter);
                            reqWaiter.WaitHandle.Set();
                            break;
                        }
                    }
                }
                catch (Exception exc)
                {
                    Log.WriteLine(string.Format("recv end {0}", exc.Message));
                    await Disconnect();
                }
            }, TaskCreationOptions.LongRunning);
        }

        public override async Task<JsonRpcResponse<T>> Invoke<T>(JsonRpcRequest req)
        {
            JsonRpcResponse<T> ret = null;
            try
            {
                // Mutates the request's JValue in place. This assumes Id is non-null, so a request
                // without an id throws here and is logged by the catch below.
                req.Id.Value = (idCtr++).ToString();

                DateTime before = DateTime.Now;
                byte[] json = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(req));
                if (client == null)
                {
                    client = new TcpSocketClient();
                    Log.WriteLine("connecting to " + Endpoint.Address.ToString());
                    await client.ConnectAsync(Endpoint.Address.ToString(), Endpoint.Port);
                    // Reading starts only after the connection is made, and the waiter is added
                    // before the write so a fast reply can still be matched.
                    startRecv();
                }

                JsonRpcRequestWaiter reqWaiter = new JsonRpcRequestWaiter()
                {
                    Request = req,
                    WaitHandle = new ManualResetEvent(false)
                };

                lock (requests) requests.Add(reqWaiter);

                await client.WriteStream.WriteAsync(json, 0, json.Length);
                await client.WriteStream.FlushAsync();

                // Waits up to 10 seconds. A timeout cancels the task, and that cancellation
                // reaches the catch below.
                await reqWaiter.WaitHandle.AsTask(TimeSpan.FromSeconds(10));
                if (reqWaiter.ResponseJson != null)
                {
                    DateTime after = DateTime.Now;
                    Log.WriteLine(string.Format("device invoke {0} {1}ms {2}", req.Method, (after - before).TotalMilliseconds, Endpoint.Address.ToString()));
                    ret = await Deserialize<T>(reqWaiter.ResponseJson);
                }
                else
                {
                    Log.WriteLine(string.Format("device invoke timed out {0} {1}ms {2}", req.Method, (DateTime.Now - before).TotalMilliseconds, Endpoint.Address.ToString()));
                }
            }
            catch (Exception e)
            {
                Log.WriteLine(string.Format("invoke failed {0}", e.Message));
            }

            // Runs on every path, so each call uses its own connection and the next Invoke
            // reconnects.
            await Disconnect();
            return ret;
        }

        /// <summary>
        /// Returns one complete top-level JSON value or null. Only the outer bracket type is
        /// counted. For example, in {"a":[1]} the [ ] do not change the depth, and the } inside
        /// "x}" is ignored while in quotes. Bytes are cast straight to char while counting, and the
        /// complete value is then decoded as UTF-8.
        /// </summary>
        private String parseResponse(byte[] buf, int num)
        {
            for (int i = 0; i < num; ++i)
            {
                if (json_depth == 0)
                {
                    if (buf[i] == '{')
                    {
                        json_in_char = '{';
                        json_out_char = '}';
                        json_depth++;
                        json_buf.Write((char)buf[i]);
                    }
                    else if (buf[i] == '[')
                    {
                        json_in_char = '[';
                        json_out_char = ']';
                        json_depth++;
                        json_buf.Write((char)buf[i]);
                    }
                }
                else
                {
                    // A NUL byte inside a value drops the depth to zero and leaves the partly
                    // built text in json_buf.
                    if (buf[i] == '\0')
                    {
                        json_depth = 0;
                        in_quotes = false;
                        continue;
                    }

                    json_buf.Write((char)buf[i]);
                    if (in_quotes)
                    {
                        String buf_str = json_buf.ToString();
                        int len = buf_str.Length;
                        // A quote ends the string unless an odd number of backslashes comes before it.
                        if (len > 1 && buf[i] == '\"' && (len - 1 - buf_str.Substring(0, len - 1).TrimEnd('\\').Length) % 2 == 0)
                        {
                            in_quotes = false;
                        }
                    }
                    else
                    {
                        if (buf[i] == '\"')
                        {
                            in_quotes = true;
                        }
                        else if (buf[i] == json_in_char)
                        {
                            json_depth++;
                        }
                        else if (buf[i] == json_out_char)
                        {
                            json_depth--;
                            if (json_depth == 0)
                            {
                                return Encoding.UTF8.GetString(Encoding.GetEncoding("ISO-8859-1").GetBytes(json_buf.ToString()));
                            }
                        }
                    }
                }

            }

            return null;
        }

        #region IDisposable Support
        private bool disposedValue = false; // To detect redundant calls

        /// <summary>
        /// DisconnectAsync is not awaited here because Dispose is synchronous.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    if (client != null)
                    {
                        client.DisconnectAsync();
                        client.Dispose();
                        client = null;
                    }
                }

                disposedValue = true;
            }
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
        }
        #endregion
    }
}
