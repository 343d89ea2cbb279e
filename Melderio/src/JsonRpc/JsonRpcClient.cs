/*
 * Base class for JSON-RPC 2.0 clients. A subclass supplies only the transport,
 * Invoke(JsonRpcRequest), and the overloads here build the request. Invoke overloads give each
 * request a new GUID string id and await the reply. Notify overloads leave the id unset and send
 * the request on a thread-pool task. Named params come from a JObject or from any object converted
 * with JObject.FromObject. Positional params come from a JArray or an object[].
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Threading.Tasks;

namespace Melderio.JsonRpc
{
    public abstract class JsonRpcClient
    {
        public abstract Task<JsonRpcResponse<T>> Invoke<T>(JsonRpcRequest req);

        private string GenerateId()
        {
            return Guid.NewGuid().ToString();
        }

        /// <summary>
        /// Every public Invoke overload ends up here. Casting to JContainer selects this overload,
        /// so JObject and JArray params share a single request builder.
        /// </summary>
        private async Task<JsonRpcResponse<T>> Invoke<T>(string method, JContainer args)
        {
            var req = new JsonRpcRequest()
            {
                Method = method,
                Params = args,
                Id = JValue.CreateString(GenerateId())
            };

            return await Invoke<T>(req);
        }

        /// <summary>
        /// With no args, Params stays null, and the request then leaves "params" out of its JSON.
        /// </summary>
        public async Task<JsonRpcResponse<T>> Invoke<T>(string method, JObject args = null)
        {
            return await Invoke<T>(method, (JContainer)args);
        }

        public async Task<JsonRpcResponse<T>> Invoke<T>(string method, JArray args)
        {
            return await Invoke<T>(method, (JContainer)args);
        }

        /// <summary>
        /// The object is converted to a JObject, so its fields become named params.
        /// </summary>
        public async Task<JsonRpcResponse<T>> Invoke<T>(string method, object args)
        {
            return await Invoke<T>(method, JObject.FromObject(args));
        }

        /// <summary>
        /// When the argument is an object[], overload resolution prefers this method over the
        /// object overload, so the elements become positional params.
        /// </summary>
        public async Task<JsonRpcResponse<T>> Invoke<T>(string method, object[] args)
        {
            return await Invoke<T>(method, new JArray(args));
        }

        private void Notify(string method, JContainer args)
        {
            var req = new JsonRpcRequest()
            {
                Method = method,
                Params = args
            };

            // The task is not awaited. Notify returns before anything is sent, and the response
            // and any exception are never observed.
            _ = Task.Run(() => Invoke<object>(req));
        }

        public void Notify(string method, JObject args = null)
        {
            Notify(method, (JContainer)args);
        }

        public void Notify(string method, JArray args)
        {
            Notify(method, (JContainer)args);
        }

        public void Notify(string method, object args)
        {
            Notify(method, JObject.FromObject(args));
        }

        public void Notify(string method, object[] args)
        {
            Notify(method, new JArray(args));
        }

        protected Task<JsonRpcResponse<T>> Deserialize<T>(string resp)
        {
            // Deserialization runs synchronously, and its result is wrapped in a task that has
            // already completed.
            return Task.FromResult(JsonConvert.DeserializeObject<JsonRpcResponse<T>>(resp));
        }
    }
}
