using System.Text;
using BlibliData;
using ChatManagerShared;
using ChatManagerShared.Helpers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using Serilog;
using Websocket.Client;
using static ChatManagerShared.ChatM;
using static GalbeNex.Models.ChatBlibli;

namespace GalbeNex
{
    public partial class Program
    {
        public static WebsocketClient client;
        public static Account Account;
        // The agent's own connection to the broker.
        public static IConnection clientAgent;
        static int RequestNo = 0;
        static readonly HashSet<string> ListenedRooms = new HashSet<string>();

        /// <summary>
        /// Starts the agent with settings.json beside the program, or the settings file given as
        /// the first argument, and runs until it is stopped.
        /// </summary>
        public static async Task Main(string[] args)
        {
            Init(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "settings.json"));
            await Start();
            ExitEvent.WaitOne();
        }

        /// <summary>
        /// Reads the settings, takes the account this agent runs for, connects to the broker and
        /// consumes the account's queue: "UpdateBot" goes to UpdateBot, anything else to
        /// ProcessMessage.
        /// </summary>
        public static void Init(string settingsFile)
        {
            var s = JObject.Parse(File.ReadAllText(settingsFile));
            Cfg = s["Cfg"].ToObject<AppConfig>();
            Rabbit_Port = (int)s["Rabbit_Port"];
            Rabbit_UserName = (string)s["Rabbit_UserName"];
            Rabbit_Password = (string)s["Rabbit_Password"];
            RabbitExpired = (int)s["RabbitExpired"];
            Queue_Web = (string)s["Queue_Web"];
            PathSessions = Path.Combine(AppContext.BaseDirectory, (string)s["PathSessions"]) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(PathSessions);
            CurrentUser = s["CurrentUser"].ToObject<User>();
            Accounts = s["Accounts"].ToObject<List<Account>>();
            Account = Accounts.First(x => x.Id == (long)s["AccountId"]);
            BlibliSession = s["BlibliSession"].ToObject<BlibliSessionStorage>();
            string sessionFile = $"{PathSessions}ChatBlibliCom-{Account.Id}.json";
            Session = File.Exists(sessionFile)
                ? JsonConvert.DeserializeObject<ChatSessions>(File.ReadAllText(sessionFile))
                : s["Session"].ToObject<ChatSessions>();

            var factory = new ConnectionFactory
            {
                HostName = Cfg.Rabbit_HostName,
                Port = Rabbit_Port,
                UserName = Rabbit_UserName,
                Password = Rabbit_Password,
                DispatchConsumersAsync = true
            };
            clientAgent = factory.CreateConnection();
            _connection = clientAgent;
            _channel = clientAgent.CreateModel();
            string queue = (string)s["Queue_Account"];
            _channel.QueueDeclare(queue, true, false, false, null);
            var consumer = new AsyncEventingBasicConsumer(_channel);
            consumer.Received += async (_, ea) =>
            {
                try
                {
                    var msg = JsonConvert.DeserializeObject<RabbitMsg>(Encoding.UTF8.GetString(ea.Body.Span));
                    if (msg.Cmd == "UpdateBot") UpdateBot(JsonConvert.DeserializeObject<Account>(msg.Data.Body));
                    else await ProcessMessage(msg);
                }
                catch (Exception e)
                {
                    Log.Error("Queue {0}: {1}", queue, e.Message);
                }
            };
            _channel.BasicConsume(queue, true, consumer);
        }

        static void SendRequest(WebsocketClient socket, string action, object body)
        {
            socket.Send(JsonConvert.SerializeObject(new { t = "d", d = new { r = Interlocked.Increment(ref RequestNo), a = action, b = body } }));
        }

        /// <summary>
        /// Authenticates the socket with the session's token, then pings it every 45 seconds
        /// until StopSendingPing.
        /// </summary>
        public static async Task Login(WebsocketClient client)
        {
            SendRequest(client, "auth", new { cred = BlibliSession.token });
            StopSendingPing();
            cancellationTokenPing = new CancellationTokenSource();
            var token = cancellationTokenPing.Token;
            try
            {
                while (true)
                {
                    await Task.Delay(TimeSpan.FromSeconds(45), token);
                    client.Send("0");
                }
            }
            catch (OperationCanceledException) { }
        }

        public static void StopSendingPing()
        {
            cancellationTokenPing.Cancel();
        }

        /// <summary>
        /// Asks the chat host who the session's user is, then listens on that user's sessions.
        /// </summary>
        public static async Task GetAccountInfo()
        {
            var user = await BlibliGet<UserInfo>("user");
            if (user == null) return;
            id_user = user.id;
            objUserBlibli = user;
            Log.Information("Logged in as {0}, user id {1}", user.name, id_user);
            // A new socket has no listens yet.
            lock (ListenedRooms) ListenedRooms.Clear();
            SendRequest(client, "q", new { p = $"sellerChat/customerChatSessions/{id_user}/sessions", h = "" });
        }

        /// <summary>
        /// Listens on the user's room with this store, once per store and socket.
        /// </summary>
        public static async Task BlibliChatRooms(string storeCode)
        {
            bool added;
            // Frames are handled concurrently.
            lock (ListenedRooms) added = ListenedRooms.Add(storeCode);
            if (added)
                SendRequest(client, "q", new { p = $"sellerChat/chatRooms/{id_user}_{storeCode}", h = "" });
        }

        /// <summary>
        /// Tries to bring the socket up again every TimeReconnected seconds, at most
        /// MaxReconnected times, until it is up or the token is cancelled.
        /// </summary>
        static async Task ReconnectWebsocketClient(CancellationToken token)
        {
            IsRunningReconnect = true;
            CountReconnected = 0;
            while (CountReconnected < MaxReconnected)
            {
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(TimeReconnected), token);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                // A try that brought the socket up ended the reconnect phase.
                if (!IsRunningReconnect) return;
                CountReconnected++;
                Log.Information("Reconnecting to socket, try {0} of {1}", CountReconnected, MaxReconnected);
                // Start replaces the client, so each try is a fresh socket. It is not awaited:
                // once started it waits on ExitEvent.
                _ = Start();
            }
            IsRunningReconnect = false;
        }

        static void StopReconnectWebsocketClient()
        {
            IsRunningReconnect = false;
            cancellationTokenSourceReconnect.Cancel();
        }

        /// <summary>
        /// Tells the manager this agent's status.
        /// </summary>
        public static void SendChangeStatus(ObsalinAgent status)
        {
            Log.Information("Agent status: ready {0}, expired {1}", status.IsReady, status.IsExpired);
            PublishWeb(new RabbitMsg { Cmd = "AgentStatus", SenderId = Account.Id.ToString(), SenderName = getAccountName(), Data = new Campaign { Body = JsonConvert.SerializeObject(status) } });
        }

        /// <summary>
        /// Tells the manager that this account's chat session expired.
        /// </summary>
        public static Task SendSessionExpired()
        {
            Log.Warning("Chat session of {0} expired", getAccountName());
            PublishWeb(new RabbitMsg { Cmd = "SessionExpired", SenderId = Account.Id.ToString(), SenderName = getAccountName() });
            return Task.CompletedTask;
        }

        /// <summary>
        /// Publishes one record for the manager on the web queue.
        /// </summary>
        static void PublishWeb(RabbitMsg record)
        {
            try
            {
                record.Id = IdGenerator2.NextId();
                record.TenantId = CurrentUser.TenantId;
                record.Secret = CurrentUser.Secret;
                record.Created = DateTime.Now.ToUniversalTime();
                var argm = new Dictionary<string, object> { { "x-message-ttl", RabbitExpired } };
                string queue = Queue_Web + "-" + Cfg.Rabbit_Domain;
                new RabbitMQAgent(clientAgent, Account, queue, true, false, false, argm).BasicPublish("", queue, null, JsonConvert.SerializeObject(record));
            }
            catch (Exception e)
            {
                Log.Error("PublishWeb {0}: {1}", record.Cmd, e.Message);
            }
        }
    }
}
