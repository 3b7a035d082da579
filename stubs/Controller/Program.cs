// Stand-in for the SafeQ Spooler Controller, the server that commands spoolers (not public); a plain stand-in program.
// A Ymq server (peer name "Controller") that answers each service of the JSON data file (service name -> reply JSON),
// takes the one-way messages of spoolers, and serves SafeQ.Api.SpoolerController's REST calls from the same file
// ("<method> <path>" -> reply JSON, e.g. "GET /hello"; 404 for the others). Every request and message it receives is
// logged to stdout, one line each.
// Commands from stdin: <service> [<payload-json-file>] [<peer>] | send <service> <payload-json-file> [<peer>] | peers | quit
// Arguments: <ymqPort> <restPort> <data.json>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Ymq;

namespace Controller
{
    internal static class Program
    {
        private static readonly string[] messages = { "JobsService.JobWasPrinted", "JobsService.JobIsPrinting" };
        private static readonly TimeSpan requestTimeout = TimeSpan.FromMinutes(5);
        private static readonly List<string> peers = new List<string>();

        private static void Main(string[] args)
        {
            var ymq = new Ymq.Ymq(new ConnectionSettings("Controller", "Controller", null, TimeSpan.FromSeconds(10)), new RawSerializer());
            foreach (var service in messages)
            {
                ymq.Services.Register<byte[]>(service, payload => Log("message", service, payload));
            }

            var data = JObject.Parse(File.ReadAllText(args[2]));
            foreach (var answer in data.Properties())
            {
                var service = answer.Name;
                var reply = Encoding.UTF8.GetBytes(answer.Value.ToString(Formatting.None));
                ymq.Services.Register<byte[], byte[]>(service, payload =>
                {
                    Log("request", service, payload);
                    return reply;
                });
            }

            var server = ymq.CreateServer(ymq.FormatServerAddress("127.0.0.1", int.Parse(args[0])), PeerConnected, PeerDisconnected);
            if (!server.Start())
            {
                throw new InvalidOperationException($"Ymq server could not listen on port [{args[0]}].");
            }

            var rest = new HttpListener();
            rest.Prefixes.Add($"http://127.0.0.1:{args[1]}/");
            rest.Start();
            Task.Run(() => ServeRest(rest, data));

            Console.WriteLine($"Controller listening: Ymq port {args[0]}, REST port {args[1]}.");
            RunCommands(server);
            rest.Stop();
            server.Stop();
        }

        private static void RunCommands(IServer server)
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    if (words.Length == 0)
                    {
                        continue;
                    }

                    if (words[0] == "quit")
                    {
                        return;
                    }

                    if (words[0] == "peers")
                    {
                        Console.WriteLine($"peers: {string.Join(", ", Peers())}");
                    }
                    else if (words[0] == "send")
                    {
                        var sent = server.TrySend(Peer(words, 3), words[1], File.ReadAllBytes(words[2])).Result;
                        Console.WriteLine($"send {words[1]}: {(sent ? "sent" : "not sent")}");
                    }
                    else
                    {
                        var payload = words.Length > 1 ? File.ReadAllBytes(words[1]) : Encoding.UTF8.GetBytes("{}");
                        var request = server.TryRequest<byte[], byte[]>(Peer(words, 2), words[0], payload, requestTimeout).Result;
                        Console.WriteLine($"reply {words[0]}: {request.Result} {Text(request.Reply)}");
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine($"error: {e.GetBaseException().Message}");
                }
            }

            Thread.Sleep(Timeout.Infinite);
        }

        private static async Task ServeRest(HttpListener rest, JObject data)
        {
            while (true)
            {
                var context = await rest.GetContextAsync().ConfigureAwait(false);
                var request = context.Request;
                string body;
                using (var reader = new StreamReader(request.InputStream))
                {
                    body = reader.ReadToEnd();
                }

                Console.WriteLine($"rest {request.HttpMethod} {request.Url.AbsolutePath}: {body}");
                var response = context.Response;
                var answer = data[$"{request.HttpMethod} {request.Url.AbsolutePath}"];
                if (answer == null)
                {
                    response.StatusCode = 404;
                }
                else
                {
                    var reply = Encoding.UTF8.GetBytes(answer.ToString(Formatting.None));
                    response.ContentType = "application/json";
                    response.OutputStream.Write(reply, 0, reply.Length);
                }

                response.Close();
            }
        }

        private static void PeerConnected(string peer)
        {
            lock (peers)
            {
                peers.Remove(peer);
                peers.Add(peer);
            }

            Console.WriteLine($"connected {peer}");
        }

        private static void PeerDisconnected(string peer)
        {
            lock (peers)
            {
                peers.Remove(peer);
            }

            Console.WriteLine($"disconnected {peer}");
        }

        private static string[] Peers()
        {
            lock (peers)
            {
                return peers.ToArray();
            }
        }

        private static string Peer(string[] words, int index)
        {
            return words.Length > index ? words[index] : Peers().LastOrDefault();
        }

        private static void Log(string kind, string service, byte[] payload)
        {
            Console.WriteLine($"{kind} {service} from [{string.Join(", ", Peers())}]: {Text(payload)}");
        }

        private static string Text(byte[] data)
        {
            return data == null ? "" : Encoding.UTF8.GetString(data);
        }
    }
}
