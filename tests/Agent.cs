using System.Diagnostics;
using System.Text;
using ChatManagerShared;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RabbitMQ.Client;

namespace GalbeNex.Tests
{
    /// <summary>
    /// The agent as a user starts it, against the stand-ins that stubs/start.sh started, with a
    /// broker connection of the test's own to publish on its queue and read the web queue.
    /// </summary>
    public class Agent : IDisposable
    {
        public const string Store = "TOS-60001";
        public const string UserId = "10001";
        static readonly string Dir = AppContext.BaseDirectory;
        public static readonly JObject Settings = JObject.Parse(File.ReadAllText(Path.Combine(Dir, "settings.json")));
        public readonly string WebQueue = $"{Settings["Queue_Web"]}-{Settings["Cfg"]["Rabbit_Domain"]}";
        readonly HttpClient http = new HttpClient();
        readonly IConnection connection;
        readonly IModel channel;
        readonly Process process;
        // The store's first entry, which reaches the agent only through its session frame.
        public readonly RabbitMsg FirstContact;

        public Agent()
        {
            connection = new ConnectionFactory { HostName = (string)Settings["Cfg"]["Rabbit_HostName"] }.CreateConnection();
            channel = connection.CreateModel();
            channel.QueueDeclare(WebQueue, true, false, false, new Dictionary<string, object> { { "x-message-ttl", (int)Settings["RabbitExpired"] } });
            channel.QueuePurge(WebQueue);
            process = Run(Settings);
            // Ready twice: the auth, then the listen on the user's sessions.
            Expect(m => m.Cmd == "AgentStatus" && m.Data.Body.Contains("\"IsExpired\":false"));
            Expect(m => m.Cmd == "AgentStatus" && m.Data.Body.Contains("\"IsExpired\":false"));
            Write("""{"senderType":"STORE","type":"TEXT","text":{"body":"halo"}}""");
            FirstContact = Expect(m => m.Cmd == "Contact");
            Thread.Sleep(500);
        }

        /// <summary>
        /// Starts the program with these settings.
        /// </summary>
        public static Process Run(JObject settings)
        {
            string file = Path.Combine(Dir, $"settings-{settings["AccountId"]}.json");
            File.WriteAllText(file, settings.ToString());
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, WorkingDirectory = Dir };
            start.ArgumentList.Add(Path.Combine(Dir, "GalbeNex.dll"));
            start.ArgumentList.Add(file);
            var agent = Process.Start(start);
            agent.OutputDataReceived += (_, _) => { };
            agent.BeginOutputReadLine();
            return agent;
        }

        /// <summary>
        /// Writes an entry into the room with the store at the chat host's stand-in.
        /// </summary>
        public void Write(string entry, string store = Store)
        {
            var body = JObject.Parse(entry);
            body["storeCode"] = store;
            http.PostAsync("https://localhost:5443/dev/entry", new StringContent(body.ToString(), Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();
        }

        public void Publish(object msg)
        {
            channel.BasicPublish("", (string)Settings["Queue_Account"], null, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(msg)));
        }

        /// <summary>
        /// Reads the web queue until a record matches, and returns the records read.
        /// </summary>
        public List<RabbitMsg> Until(Func<RabbitMsg, bool> match, int seconds = 15)
        {
            var read = new List<RabbitMsg>();
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < deadline)
            {
                var got = channel.BasicGet(WebQueue, true);
                if (got == null)
                {
                    Thread.Sleep(50);
                    continue;
                }
                read.Add(JsonConvert.DeserializeObject<RabbitMsg>(Encoding.UTF8.GetString(got.Body.Span)));
                if (match(read[^1])) return read;
            }
            throw new Xunit.Sdk.XunitException("No such record on the web queue; read: " + JsonConvert.SerializeObject(read.Select(m => new { m.Cmd, m.Source, m.Data?.BodyText })));
        }

        /// <summary>
        /// The agent's open connections to the broker, as this machine's sockets show them.
        /// </summary>
        public int BrokerConnections()
        {
            var ss = Process.Start(new ProcessStartInfo("ss", "-Htnp state established ( dport = :5672 )") { RedirectStandardOutput = true });
            string output = ss.StandardOutput.ReadToEnd();
            ss.WaitForExit();
            return output.Split('\n').Count(line => line.Contains($"pid={process.Id},"));
        }

        public RabbitMsg Expect(Func<RabbitMsg, bool> match, int seconds = 15) => Until(match, seconds)[^1];

        public void Dispose()
        {
            process.Kill();
            connection.Dispose();
        }
    }
}
