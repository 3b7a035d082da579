// Stand-in for the maker's Ymq message-queue library (not public): one link between two peers.
// Each frame is an Int32 length (little-endian) followed by that many bytes: a type byte, then
// Hello (peer name), Request (id, service, payload), Reply (id, result, payload) or Message (service, payload).
// Strings are BinaryWriter strings, payloads an Int32 length and the bytes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Ymq
{
    internal class Connection
    {
        private const byte HelloFrame = 1;
        private const byte RequestFrame = 2;
        private const byte ReplyFrame = 3;
        private const byte MessageFrame = 4;

        private readonly TcpClient tcpClient;
        private readonly Stream stream;
        private readonly ServiceRegistry services;
        private readonly IDataSerializer serializer;
        private readonly SemaphoreSlim writeLock = new SemaphoreSlim(1, 1);
        private readonly Dictionary<int, TaskCompletionSource<BinaryReader>> pendingRequests = new Dictionary<int, TaskCompletionSource<BinaryReader>>();
        private Task messages = Task.CompletedTask;
        private Action<Connection> closedCallback;
        private int lastRequestId;
        private int closed;

        public Connection(TcpClient tcpClient, Stream stream, ServiceRegistry services, IDataSerializer serializer)
        {
            this.tcpClient = tcpClient;
            this.stream = stream;
            this.services = services;
            this.serializer = serializer;
        }

        public string PeerName { get; private set; }

        public Task SendHello(byte[] localPeerName)
        {
            return Write(HelloFrame, writer => WritePayload(writer, localPeerName));
        }

        public async Task<bool> ReceiveHello()
        {
            var frame = await ReadFrame().ConfigureAwait(false);
            if (frame == null || frame.ReadByte() != HelloFrame)
            {
                return false;
            }

            PeerName = Encoding.UTF8.GetString(ReadPayload(frame));
            return true;
        }

        public void Start(Action<Connection> closedCallback)
        {
            this.closedCallback = closedCallback;
            Task.Run(ReadLoop);
        }

        public Task<bool> Send<TMessage>(string service, TMessage data)
        {
            var payload = serializer.Serialize(data);
            return TryWrite(MessageFrame, writer =>
            {
                writer.Write(service);
                WritePayload(writer, payload);
            });
        }

        public async Task<Request<TReply>> Request<TRequest, TReply>(string service, TRequest data, TimeSpan timeout)
        {
            var payload = serializer.Serialize(data);
            var reply = new TaskCompletionSource<BinaryReader>(TaskCreationOptions.RunContinuationsAsynchronously);
            int id;
            lock (pendingRequests)
            {
                id = ++lastRequestId;
                pendingRequests[id] = reply;
            }

            if (!await TryWrite(RequestFrame, writer =>
                {
                    writer.Write(id);
                    writer.Write(service);
                    WritePayload(writer, payload);
                }).ConfigureAwait(false))
            {
                Forget(id);
                return new Request<TReply>(RequestResult.CouldNotSend);
            }

            if (!await CompletesWithin(reply.Task, timeout).ConfigureAwait(false))
            {
                Forget(id);
                return new Request<TReply>(RequestResult.CouldNotReply);
            }

            var frame = reply.Task.Result;
            if (frame == null)
            {
                return new Request<TReply>(RequestResult.CouldNotReply);
            }

            var result = (RequestResult)frame.ReadByte();
            if (result != RequestResult.Succeeded)
            {
                return new Request<TReply>(result);
            }

            try
            {
                return new Request<TReply>(result, serializer.Deserialize<TReply>(ReadPayload(frame)));
            }
            catch (Exception)
            {
                return new Request<TReply>(RequestResult.Failed);
            }
        }

        public void Close()
        {
            if (Interlocked.Exchange(ref closed, 1) == 1)
            {
                return;
            }

            stream.Dispose();
            tcpClient.Close();

            List<TaskCompletionSource<BinaryReader>> unanswered;
            lock (pendingRequests)
            {
                unanswered = new List<TaskCompletionSource<BinaryReader>>(pendingRequests.Values);
                pendingRequests.Clear();
            }

            foreach (var request in unanswered)
            {
                request.TrySetResult(null);
            }

            closedCallback?.Invoke(this);
        }

        internal static async Task<bool> CompletesWithin(Task task, TimeSpan timeout)
        {
            return await Task.WhenAny(task, Task.Delay(timeout)).ConfigureAwait(false) == task;
        }

        private void Forget(int id)
        {
            lock (pendingRequests)
            {
                pendingRequests.Remove(id);
            }
        }

        private async Task ReadLoop()
        {
            try
            {
                BinaryReader frame;
                while ((frame = await ReadFrame().ConfigureAwait(false)) != null)
                {
                    Dispatch(frame);
                }
            }
            catch (Exception)
            {
            }

            Close();
        }

        private void Dispatch(BinaryReader frame)
        {
            switch (frame.ReadByte())
            {
                case RequestFrame:
                {
                    var id = frame.ReadInt32();
                    var service = frame.ReadString();
                    var payload = ReadPayload(frame);
                    Task.Run(() => Answer(id, service, payload));
                    break;
                }
                case ReplyFrame:
                {
                    var id = frame.ReadInt32();
                    TaskCompletionSource<BinaryReader> reply;
                    lock (pendingRequests)
                    {
                        if (pendingRequests.TryGetValue(id, out reply))
                        {
                            pendingRequests.Remove(id);
                        }
                    }

                    reply?.TrySetResult(frame);
                    break;
                }
                case MessageFrame:
                {
                    var service = frame.ReadString();
                    var payload = ReadPayload(frame);
                    messages = messages.ContinueWith(_ => services.Handle(service, payload), TaskScheduler.Default);
                    break;
                }
            }
        }

        private async Task Answer(int id, string service, byte[] payload)
        {
            var result = RequestResult.Succeeded;
            byte[] reply;
            try
            {
                reply = await services.Handle(service, payload).ConfigureAwait(false);
            }
            catch (Exception)
            {
                result = RequestResult.Failed;
                reply = null;
            }

            await TryWrite(ReplyFrame, writer =>
            {
                writer.Write(id);
                writer.Write((byte)result);
                WritePayload(writer, reply);
            }).ConfigureAwait(false);
        }

        private async Task<bool> TryWrite(byte type, Action<BinaryWriter> writeBody)
        {
            try
            {
                await Write(type, writeBody).ConfigureAwait(false);
                return true;
            }
            catch (Exception)
            {
                Close();
                return false;
            }
        }

        private async Task Write(byte type, Action<BinaryWriter> writeBody)
        {
            var body = new MemoryStream();
            var writer = new BinaryWriter(body);
            writer.Write(0);
            writer.Write(type);
            writeBody(writer);
            writer.Flush();

            var frame = body.ToArray();
            BitConverter.GetBytes(frame.Length - 4).CopyTo(frame, 0);

            await writeLock.WaitAsync().ConfigureAwait(false);
            try
            {
                await stream.WriteAsync(frame, 0, frame.Length).ConfigureAwait(false);
                await stream.FlushAsync().ConfigureAwait(false);
            }
            finally
            {
                writeLock.Release();
            }
        }

        private async Task<BinaryReader> ReadFrame()
        {
            var length = await ReadExactly(4).ConfigureAwait(false);
            if (length == null)
            {
                return null;
            }

            var frame = await ReadExactly(BitConverter.ToInt32(length, 0)).ConfigureAwait(false);
            return frame == null ? null : new BinaryReader(new MemoryStream(frame));
        }

        private async Task<byte[]> ReadExactly(int count)
        {
            var buffer = new byte[count];
            var offset = 0;
            while (offset < count)
            {
                var read = await stream.ReadAsync(buffer, offset, count - offset).ConfigureAwait(false);
                if (read == 0)
                {
                    return null;
                }

                offset += read;
            }

            return buffer;
        }

        private static void WritePayload(BinaryWriter writer, byte[] payload)
        {
            writer.Write(payload?.Length ?? 0);
            if (payload != null)
            {
                writer.Write(payload);
            }
        }

        private static byte[] ReadPayload(BinaryReader reader)
        {
            return reader.ReadBytes(reader.ReadInt32());
        }
    }
}
