// Stand-in for NetworkSocket: a TCP listener with middlewares and plugs, a JSON API over WebSocket
// (framing by WebSocketProtocol) and a Flash socket-policy server.
using NetworkSocket.Core;
using NetworkSocket.WebSocket;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace NetworkSocket
{
    public interface IContenxt
    {
        SessionManager AllSessions { get; }
    }

    public interface IPlug
    {
        void OnConnected(object sender, IContenxt context);

        void OnAuthenticated(object sender, IContenxt context);

        void OnRequested(object sender, IContenxt context);

        void OnDisconnected(object sender, IContenxt context);

        void OnException(object sender, Exception exception);
    }

    public abstract class Middleware
    {
        // serves the session where its first bytes, head, are of this middleware's protocol; else false
        protected internal abstract Task<bool> InvokeAsync(TcpListener listener, TcpSession session, string head);

        // reads ASCII text from the session until it holds end; null where the connection closes first
        protected static async Task<string> ReadUntilAsync(TcpSession session, string text, string end)
        {
            var buffer = new byte[1024];
            while (text.Contains(end) == false)
            {
                var count = await session.Stream.ReadAsync(buffer, 0, buffer.Length);
                if (count == 0)
                {
                    return null;
                }
                text += Encoding.ASCII.GetString(buffer, 0, count);
            }
            return text;
        }
    }

    public class TcpListener : IDisposable
    {
        private readonly List<Middleware> middlewares = new List<Middleware>();
        private readonly List<IPlug> plugs = new List<IPlug>();
        private Socket socket;

        public TimeSpan KeepAlivePeriod { get; set; }

        public SessionManager SessionManager { get; } = new SessionManager();

        public T Use<T>() where T : Middleware, new()
        {
            var middleware = new T();
            this.middlewares.Add(middleware);
            return middleware;
        }

        public void UsePlug<T>() where T : IPlug, new()
        {
            this.plugs.Add(new T());
        }

        internal void RaisePlugs(Action<IPlug> raise)
        {
            this.plugs.ForEach(raise);
        }

        public void Start(int port)
        {
            this.socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            this.socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            this.socket.Bind(new IPEndPoint(IPAddress.Any, port));
            this.socket.Listen(100);
            Task.Run(() => this.AcceptLoop(this.socket));
        }

        private void AcceptLoop(Socket listener)
        {
            try
            {
                while (true)
                {
                    var client = listener.Accept();
                    Task.Run(() => this.ServeAsync(client));
                }
            }
            catch
            {
            }
        }

        private async Task ServeAsync(Socket client)
        {
            if (this.KeepAlivePeriod > TimeSpan.Zero)
            {
                var period = BitConverter.GetBytes((uint)this.KeepAlivePeriod.TotalMilliseconds);
                client.IOControl(IOControlCode.KeepAliveValues, new byte[] { 1, 0, 0, 0 }.Concat(period).Concat(period).ToArray(), null);
            }

            var session = new TcpSession(this, client);
            this.SessionManager.Sessions[session] = true;
            try
            {
                var buffer = new byte[1024];
                var count = await session.Stream.ReadAsync(buffer, 0, buffer.Length);
                var head = Encoding.ASCII.GetString(buffer, 0, count);
                foreach (var middleware in this.middlewares)
                {
                    if (count == 0 || await middleware.InvokeAsync(this, session, head))
                    {
                        break;
                    }
                }
            }
            catch
            {
            }
            finally
            {
                client.Close();
                this.SessionManager.Sessions.TryRemove(session, out _);
                this.RaisePlugs(plug => plug.OnDisconnected(this, session));
            }
        }

        public void Dispose()
        {
            this.socket.Close();
            foreach (var session in this.SessionManager.Sessions.Keys)
            {
                session.Stream.Close();
            }
        }
    }

    public class TcpSession : IContenxt
    {
        private readonly TcpListener listener;
        internal readonly NetworkStream Stream;
        internal object Wrapper;

        internal TcpSession(TcpListener listener, Socket socket)
        {
            this.listener = listener;
            this.Stream = new NetworkStream(socket, true);
        }

        public Tag Tag { get; } = new Tag();

        public SessionManager AllSessions
        {
            get { return this.listener.SessionManager; }
        }
    }

    public class SessionManager
    {
        internal readonly ConcurrentDictionary<TcpSession, bool> Sessions = new ConcurrentDictionary<TcpSession, bool>();

        public IEnumerable<T> FilterWrappers<T>() where T : class
        {
            return this.Sessions.Keys.Select(item => item.Wrapper as T).Where(item => item != null).ToArray();
        }
    }

    public class Tag
    {
        private readonly ConcurrentDictionary<string, object> items = new ConcurrentDictionary<string, object>();

        public void Set(string key, object value)
        {
            this.items[key] = value;
        }

        public TagItem Get(string key)
        {
            object value;
            this.items.TryGetValue(key, out value);
            return new TagItem { Value = value };
        }
    }

    public class TagItem
    {
        internal object Value;

        public T As<T>(T defaultValue)
        {
            return this.Value is T ? (T)this.Value : defaultValue;
        }
    }
}

namespace NetworkSocket.Core
{
    public class ApiAttribute : Attribute
    {
    }

    public class ApiAction
    {
        internal MethodInfo Method;

        public string ApiName { get; internal set; }
    }

    public class ActionContext
    {
        public JsonWebSocketSession Session { get; internal set; }

        public ApiAction Action { get; internal set; }
    }

    public class ExceptionContext : ActionContext
    {
        public bool ExceptionHandled { get; set; }
    }
}

namespace NetworkSocket.WebSocket
{
    public abstract class JsonWebSocketApiService
    {
        public ActionContext CurrentContext { get; internal set; }

        protected internal virtual void OnExecuting(ActionContext filterContext)
        {
        }
    }

    public abstract class JsonWebSocketFilterAttribute : Attribute
    {
        protected internal virtual void OnException(ExceptionContext filterContext)
        {
        }
    }

    public class JsonWebSocketSession
    {
        private readonly TcpSession session;
        private readonly System.Net.WebSockets.WebSocket socket;
        private int lastId;

        internal JsonWebSocketSession(TcpSession session, System.Net.WebSockets.WebSocket socket)
        {
            this.session = session;
            this.socket = socket;
        }

        public Tag Tag
        {
            get { return this.session.Tag; }
        }

        public void InvokeApi(string api, params object[] parameters)
        {
            var id = Interlocked.Increment(ref this.lastId);
            this.Send(new JObject { { "api", api }, { "id", id }, { "state", true }, { "fromClient", false }, { "body", JArray.FromObject(parameters) } });
        }

        internal void Send(JObject packet)
        {
            var bytes = Encoding.UTF8.GetBytes(packet.ToString(Formatting.None));
            lock (this.socket)
            {
                this.socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None).GetAwaiter().GetResult();
            }
        }

        internal void Close()
        {
            lock (this.socket)
            {
                this.socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None).GetAwaiter().GetResult();
            }
        }
    }

    public class JsonWebSocketMiddleware : Middleware
    {
        private readonly Dictionary<string, ApiAction> apis = AppDomain.CurrentDomain.GetAssemblies()
            .Where(item => item.GetReferencedAssemblies().Any(name => name.FullName == typeof(JsonWebSocketApiService).Assembly.FullName))
            .SelectMany(item => item.GetTypes())
            .Where(item => item.IsSubclassOf(typeof(JsonWebSocketApiService)) && item.IsAbstract == false)
            .SelectMany(item => item.GetMethods().Where(method => method.IsDefined(typeof(ApiAttribute), true)))
            .ToDictionary(item => item.Name, item => new ApiAction { ApiName = item.Name, Method = item });

        public List<JsonWebSocketFilterAttribute> GlobalFilters { get; } = new List<JsonWebSocketFilterAttribute>();

        protected internal override async Task<bool> InvokeAsync(TcpListener listener, TcpSession session, string head)
        {
            if (head.StartsWith("GET ") == false)
            {
                return false;
            }

            var request = await ReadUntilAsync(session, head, "\r\n\r\n");
            var key = Regex.Match(request, @"^Sec-WebSocket-Key:\s*(\S+)", RegexOptions.IgnoreCase | RegexOptions.Multiline).Groups[1].Value;
            if (key.Length == 0)
            {
                return true;
            }

            var accept = Convert.ToBase64String(SHA1.Create().ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            var response = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
            await session.Stream.WriteAsync(response, 0, response.Length);

            var socket = WebSocketProtocol.CreateFromStream(session.Stream, true, null, TimeSpan.Zero);
            var wrapper = new JsonWebSocketSession(session, socket);
            session.Wrapper = wrapper;

            var buffer = new byte[8192];
            var message = new MemoryStream();
            while (true)
            {
                var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    wrapper.Close();
                    return true;
                }

                message.Write(buffer, 0, result.Count);
                if (result.EndOfMessage)
                {
                    this.Execute(listener, wrapper, Encoding.UTF8.GetString(message.ToArray()));
                    message.SetLength(0);
                }
            }
        }

        private void Execute(TcpListener listener, JsonWebSocketSession session, string json)
        {
            var context = new ActionContext { Session = session };
            JObject packet = null;
            try
            {
                packet = JObject.Parse(json);
                if (packet.Value<bool?>("fromClient") != true)
                {
                    return;
                }

                var name = packet.Value<string>("api");
                ApiAction action;
                if (this.apis.TryGetValue(name, out action) == false)
                {
                    throw new ArgumentException("No api named " + name + ".");
                }

                context.Action = action;
                var arguments = action.Method.GetParameters().Select((parameter, index) => packet["body"][index].ToObject(parameter.ParameterType)).ToArray();
                var service = (JsonWebSocketApiService)Activator.CreateInstance(action.Method.DeclaringType);
                service.CurrentContext = context;
                service.OnExecuting(context);
                var value = action.Method.Invoke(service, arguments);
                packet["state"] = true;
                packet["body"] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
            }
            catch (Exception ex)
            {
                var exception = ex is TargetInvocationException ? ex.InnerException : ex;
                var exceptionContext = new ExceptionContext { Session = session, Action = context.Action };
                this.GlobalFilters.ForEach(filter => filter.OnException(exceptionContext));
                if (exceptionContext.ExceptionHandled == false)
                {
                    listener.RaisePlugs(plug => plug.OnException(listener, exception));
                }
                if (packet == null)
                {
                    return;
                }
                packet["state"] = false;
                packet["body"] = exception.Message;
            }
            session.Send(packet);
        }
    }
}

namespace NetworkSocket.Flex
{
    public class FlexPolicyMiddleware : Middleware
    {
        protected internal override async Task<bool> InvokeAsync(TcpListener listener, TcpSession session, string head)
        {
            if (head.StartsWith("<") == false)
            {
                return false;
            }

            var request = await ReadUntilAsync(session, head, "\0");
            if (request != null && request.StartsWith("<policy-file-request/>\0"))
            {
                var policy = Encoding.ASCII.GetBytes("<?xml version=\"1.0\"?><cross-domain-policy><allow-access-from domain=\"*\" to-ports=\"*\" /></cross-domain-policy>\0");
                await session.Stream.WriteAsync(policy, 0, policy.Length);
            }
            return true;
        }
    }
}

namespace NetworkSocket.Util
{
    // a TCP port that listens on this machine, and the process that owns it
    public class TcpSnapshot
    {
        [DllImport("libc")]
        private static extern int readlink(string path, byte[] buffer, int size);

        public int Port { get; private set; }

        public int ProcessId { get; private set; }

        public static TcpSnapshot[] Snapshot()
        {
            var ports = new Dictionary<string, int>();
            foreach (var file in new[] { "/proc/net/tcp", "/proc/net/tcp6" }.Where(File.Exists))
            {
                foreach (var fields in File.ReadAllLines(file).Skip(1).Select(line => line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)))
                {
                    if (fields[3] == "0A")
                    {
                        ports["socket:[" + fields[9] + "]"] = Convert.ToInt32(fields[1].Split(':')[1], 16);
                    }
                }
            }

            var snapshots = new List<TcpSnapshot>();
            var buffer = new byte[256];
            foreach (var folder in Directory.GetDirectories("/proc"))
            {
                int pid;
                if (int.TryParse(Path.GetFileName(folder), out pid) == false)
                {
                    continue;
                }
                try
                {
                    foreach (var fd in Directory.GetFileSystemEntries(folder + "/fd"))
                    {
                        var length = readlink(fd, buffer, buffer.Length);
                        int port;
                        if (length > 0 && ports.TryGetValue(Encoding.ASCII.GetString(buffer, 0, length), out port))
                        {
                            snapshots.Add(new TcpSnapshot { Port = port, ProcessId = pid });
                        }
                    }
                }
                catch
                {
                }
            }
            return snapshots.ToArray();
        }

        public void Kill()
        {
            using (var process = Process.GetProcessById(this.ProcessId))
            {
                process.Kill();
                process.WaitForExit();
            }
        }
    }
}
