using System;
using System.IO;
using System.IO.Pipes;
using System.Text;

namespace VelveNia
{
    /// <summary>
    /// Named pipe server that hands what each client writes to PipeMessage.
    /// </summary>
    public class PipeServer
    {
        private string _pipeName;

        public event DelegateMessage PipeMessage;

        /// <summary>
        /// Returns at once, leaving an inbound pipe server of that name waiting for a client.
        /// </summary>
        public void Listen(string pipeName)
        {
            _pipeName = pipeName;
            var pipeServer = new NamedPipeServerStream(pipeName, PipeDirection.In,
                NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            pipeServer.BeginWaitForConnection(WaitForConnectionCallBack, pipeServer);
        }

        private void WaitForConnectionCallBack(IAsyncResult result)
        {
            // The text is read until the client closes. The next instance waits before this one is
            // closed, so the pipe name never goes missing for a client in between.
            using (var pipeServer = (NamedPipeServerStream)result.AsyncState)
            {
                pipeServer.EndWaitForConnection(result);
                PipeMessage?.Invoke(new StreamReader(pipeServer, Encoding.UTF8).ReadToEnd());
                Listen(_pipeName);
            }
        }
    }
}
