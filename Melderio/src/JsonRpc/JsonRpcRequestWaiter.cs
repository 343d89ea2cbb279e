/*
 * Holds a pending request with the event signalled when its response arrives.
 */
using System.Threading;

namespace Melderio.JsonRpc
{
    class JsonRpcRequestWaiter
    {
        public ManualResetEvent WaitHandle;
        public JsonRpcRequest Request;
        public string ResponseJson;
    }
}
