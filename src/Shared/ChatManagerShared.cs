using System.Net.Mail;
using System.Text;
using Newtonsoft.Json;
using RabbitMQ.Client;
using Serilog;

namespace ChatManagerShared
{
    /// <summary>
    /// The manager's shared state for this agent. Every value is set from settings.json at start.
    /// </summary>
    public static class ChatM
    {
        public static AppConfig Cfg = new AppConfig();
        public static int Rabbit_Port;
        public static string Rabbit_UserName;
        public static string Rabbit_Password;
        // Message TTL of the web queue, in milliseconds.
        public static int RabbitExpired;
        public static string Queue_Web;
        public static IConnection _connection;
        public static IModel _channel;
        public static User CurrentUser = new User();
        public static List<Account> Accounts = new List<Account>();
        // Folder of the session files; ends with a path separator.
        public static string PathSessions = "";

        public class AppConfig
        {
            public string Rabbit_HostName { get; set; }
            public string Rabbit_Domain { get; set; }
            // Where attachments are served, as BaseUrl + "file/" + name.
            public string BaseUrl { get; set; }
            // The chat host's HTTP API.
            public string BlibliApi { get; set; }
            public string Smtp_Host { get; set; }
            public int Smtp_Port { get; set; }
            public string Smtp_From { get; set; }
        }

        public class User
        {
            public long TenantId { get; set; }
            public string Secret { get; set; }
            public string Email { get; set; }
        }

        /// <summary>
        /// A logger for one account: the console, and a file per account that rolls daily.
        /// </summary>
        public static ILogger GetSerilogsAgent(string channel, string accountName)
        {
            string file = Path.Combine(AppContext.BaseDirectory, "logs", $"{channel}-{accountName}-.log");
            // One logger per file, however often it is asked for.
            lock (Loggers)
            {
                if (!Loggers.TryGetValue(file, out var logger))
                    Loggers[file] = logger = new LoggerConfiguration()
                        .MinimumLevel.Debug()
                        .WriteTo.Console()
                        .WriteTo.File(file, rollingInterval: RollingInterval.Day)
                        .CreateLogger();
                return logger;
            }
        }

        private static readonly Dictionary<string, ILogger> Loggers = new Dictionary<string, ILogger>();

        public class ObsalinAgent
        {
            public bool IsReady { get; set; }
            public bool IsExpired { get; set; }
        }

        /// <summary>
        /// A bot engine's reply as the manager forwards it: one payload of the given type.
        /// </summary>
        public class BotCloudWebhook
        {
            public string type { get; set; }
            public BotCloudPayload payload { get; set; }
        }

        public class BotCloudPayload
        {
            public string imageUrl { get; set; }
            public string audioUrl { get; set; }
            public string videoUrl { get; set; }
            public string fileUrl { get; set; }
            public string title { get; set; }
            public string address { get; set; }
            public string latitude { get; set; }
            public string longitude { get; set; }
            public string text { get; set; }
            public List<BotCloudItem> items { get; set; }
            public List<BotCloudOption> options { get; set; }
        }

        public class BotCloudItem
        {
            public string title { get; set; }
            public string subtitle { get; set; }
            public string imageUrl { get; set; }
        }

        public class BotCloudOption
        {
            public string label { get; set; }
            public string value { get; set; }
        }
    }

    public class Account
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Channel { get; set; }
        public int BotActive { get; set; }
        public string BotName { get; set; }
        public string BotEngine { get; set; }
        public string BotEndpoint { get; set; }
        public string BotChannel { get; set; }
        public string BotUsername { get; set; }
        public string BotPassword { get; set; }
        public string BotOptions { get; set; }
    }

    /// <summary>
    /// Declares one queue on the agent's broker connection and publishes to it, each on a channel
    /// of its own that is closed when done.
    /// </summary>
    public class RabbitMQAgent
    {
        private readonly IConnection connection;

        public RabbitMQAgent(IConnection clientAgent, Account account, string queue, bool durable, bool exclusive, bool autoDelete, IDictionary<string, object> arguments)
        {
            connection = clientAgent;
            using var channel = connection.CreateModel();
            channel.QueueDeclare(queue, durable, exclusive, autoDelete, arguments);
        }

        public void BasicPublish(string exchange, string routingKey, IBasicProperties properties, string body)
        {
            using var channel = connection.CreateModel();
            channel.BasicPublish(exchange, routingKey, properties, Encoding.UTF8.GetBytes(body));
        }
    }

    public class RabbitMsg
    {
        public long Id { get; set; }
        public long TenantId { get; set; }
        public string Secret { get; set; }
        public string Cmd { get; set; }
        public string Source { get; set; }
        public string SenderId { get; set; }
        public string SenderName { get; set; }
        public string ToId { get; set; }
        public string ToName { get; set; }
        public string CvrId { get; set; }
        public Campaign Data { get; set; }
        public CampaignResult Detail { get; set; }
        public CampaignContact Contact { get; set; }
        public DateTime Created { get; set; }
    }

    public class Campaign
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Desc { get; set; }
        public int Status { get; set; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public int ChannelId { get; set; }
        public string ChannelNm { get; set; }
        public string AccountIds { get; set; }
        public string ListIds { get; set; }
        public string Tags { get; set; }
        public string Subject { get; set; }
        public int ShortLink { get; set; }
        public int BodyType { get; set; }
        public string Body { get; set; }
        public string BodyText { get; set; }
        public string BodyHtml { get; set; }
        // A JSON array of UploadFile.
        public string Attachment { get; set; }
        public string DataExcel { get; set; }
        public string DataLookupBy { get; set; }
        public string ColumnExcel { get; set; }
    }

    public class CampaignResult
    {
        public long Id { get; set; }
        public long CampaignId { get; set; }
        public long ContactId { get; set; }
        public string Subject { get; set; }
        public int BodyType { get; set; }
        public string Body { get; set; }
        public int Status { get; set; }
        public string Tags { get; set; }
        public int IsRead { get; set; }
        public DateTime? ReadDate { get; set; }
        public DateTime Created { get; set; }
        public DateTime? Sent { get; set; }
        public DateTime Up { get; set; }
        public long ProcessBy { get; set; }
        // The agent id.
        public string Note { get; set; }
    }

    public class CampaignContact
    {
        public long Id { get; set; }
        public long AccountId { get; set; }
        public string Name { get; set; }
        public string Phone { get; set; }
        public string Email { get; set; }
        public string ExtId { get; set; }
        public string Username { get; set; }
        public string AccesHash { get; set; }
    }

    /// <summary>
    /// A message the agent sent and waits to see come back on the socket, matched by IdPesan.
    /// </summary>
    public class ListRabbit
    {
        public string IdTo { get; set; }
        public string IdFrom { get; set; }
        public string IdAgent { get; set; }
        public long IdPesan { get; set; }
        public string Pesan { get; set; }
        public bool dariCRM { get; set; }
    }

    public class IdNama
    {
        public string Id { get; set; }
        public string Name { get; set; }

        public IdNama(string id, string name)
        {
            Id = id;
            Name = name;
        }
    }

    public class ObsalinFile
    {
        public string Filename { get; set; }
        public string Caption { get; set; }
    }

    public class UploadFile
    {
        public string Filename { get; set; }
        public string OriginalName { get; set; }
    }

    public class RsApi<T>
    {
        public bool IsError { get; set; }
        public string ErrMsg { get; set; }
        // dynamic, so that the caller's Log.Debug(Output) binds to the value it holds.
        public dynamic Output { get; set; }
    }

    public class BotResponse
    {
        public string type { get; set; }
        public string text { get; set; }
        public string imageUrl { get; set; }
    }

    public class ChatSessions
    {
        // Seconds between two outbox sends.
        public int IntervalMin { get; set; }
        public int IntervalMax { get; set; }
    }

    public static class EmailHelper
    {
        /// <summary>
        /// Mails the user that the chat session of this account expired, through the configured
        /// SMTP server. A failure is logged.
        /// </summary>
        public static void SendNotifSessionExpire(string email, ChatM.User user, Account account)
        {
            try
            {
                using var smtp = new SmtpClient(ChatM.Cfg.Smtp_Host, ChatM.Cfg.Smtp_Port);
                smtp.Send(ChatM.Cfg.Smtp_From, email, $"Session expired: {account.Name}",
                    $"The chat session of account {account.Name} (id {account.Id}, tenant {user.TenantId}) has expired. Log in again to resume.");
                Log.Information("Session expired mail sent to {0}", email);
            }
            catch (Exception e)
            {
                Log.Error("SendNotifSessionExpire: {0}", e.Message);
            }
        }
    }
}

namespace ChatManagerShared.Helpers
{
    public static class IdGenerator2
    {
        private static long last = DateTime.UtcNow.Ticks;

        public static long NextId() => Interlocked.Increment(ref last);
    }
}

namespace ChatManagerShared.RequestModels
{
    /// <summary>
    /// The body of a send to a store's room at the chat host. createdDate becomes the entry's
    /// createdDate; image is the file's bytes in base64.
    /// </summary>
    public class SendMessageRequest
    {
        public string type { get; set; }
        public string text { get; set; }
        public string image { get; set; }
        public string fileName { get; set; }
        public string reply { get; set; }
        public long createdDate { get; set; }
    }
}
