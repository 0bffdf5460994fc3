/*
 * Talks to a bot engine over HTTP and feeds its answers into the account's inbox. Chatbot posts
 * JSON to Endpoint plus an action name, sending the stored credentials on both calls, and wraps
 * the outcome in an RsApi so callers check IsError instead of catching. AxInbox holds three
 * delegates assigned from outside. ReceiveMessage passes an incoming text to botProcess, then for
 * each reply calls sendMessage and after it rabbitAccountBOT.
 */
using System.Text;
using Newtonsoft.Json;
using Serilog;

namespace ChatManagerShared
{
    /// <summary>
    /// The account's bot, reached over HTTP at its endpoint: "init" checks the credentials,
    /// "message" answers one incoming text with a list of replies.
    /// </summary>
    public class Chatbot
    {
        /// <summary>
        /// A single static client serves every instance, so all bots post through one client.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient();
        public string Name, Engine, Endpoint, Channel, Username, Password, Options, AccountChannel;

        public Chatbot(string name, string engine, string endpoint, string channel, string username, string password, string options, string accountChannel)
        {
            Name = name;
            Engine = engine;
            Endpoint = endpoint;
            Channel = channel;
            Username = username;
            Password = password;
            Options = options;
            AccountChannel = accountChannel;
        }

        private async Task<RsApi<object>> Post(string action, object body)
        {
            try
            {
                // The URL is plain concatenation, so Endpoint must end with its separator: an
                // Endpoint ending in /bot/ with action init posts to /bot/init.
                var res = await Http.PostAsync(Endpoint + action, new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json"));
                string text = await res.Content.ReadAsStringAsync();
                // A non-success status still returns normally: the bot name, action, numeric
                // status and body go into ErrMsg, e.g. "{Name} message: 401 invalid bot
                // credentials".
                return res.IsSuccessStatusCode
                    ? new RsApi<object> { Output = text }
                    : new RsApi<object> { IsError = true, ErrMsg = $"{Name} {action}: {(int)res.StatusCode} {text}" };
            }
            catch (Exception e)
            {
                // Connection failures and timeouts also become an error result, so no exception
                // leaves Post.
                return new RsApi<object> { IsError = true, ErrMsg = $"{Name} {action}: {e.Message}" };
            }
        }

        public Task<RsApi<object>> BotInit()
        {
            return Post("init", new { engine = Engine, channel = Channel, username = Username, password = Password, options = Options, accountChannel = AccountChannel });
        }

        public async Task<RsApi<List<BotResponse>>> BotProcess(string from, string text)
        {
            var res = await Post("message", new { channel = Channel, username = Username, password = Password, from, text });
            // On error the message is passed through unchanged. On success the raw body must be a
            // JSON array of replies to deserialize.
            return res.IsError
                ? new RsApi<List<BotResponse>> { IsError = true, ErrMsg = res.ErrMsg }
                : new RsApi<List<BotResponse>> { Output = JsonConvert.DeserializeObject<List<BotResponse>>((string)res.Output) };
        }
    }

    /// <summary>
    /// The account's inbox: a store's text goes to the bot, and each reply is sent back and
    /// reported.
    /// </summary>
    public class AxInbox
    {
        public Account Account;
        public Func<string, BotResponse, Task> sendMessage;
        public Func<string, object, Account, string, string, Task<RsApi<List<BotResponse>>>> rabbitAccountBOT;
        public Func<string, string, Task<RsApi<List<BotResponse>>>> botProcess;

        public AxInbox(Account account)
        {
            Account = account;
        }

        public async Task ReceiveMessage(string from, string text)
        {
            // With no bot attached the text is dropped. sendMessage and rabbitAccountBOT are not
            // null-checked, so they must be set whenever botProcess is.
            if (botProcess == null) return;
            RsApi<List<BotResponse>> res = await botProcess(from, text);
            if (res.IsError)
            {
                Log.Error(res.ErrMsg);
                return;
            }
            // Replies go out one at a time in the bot's order, each reported right after its send.
            // An exception from either delegate stops the remaining replies.
            foreach (BotResponse reply in res.Output)
            {
                await sendMessage(from, reply);
                await rabbitAccountBOT(from, reply.text, Account, reply.type, reply.imageUrl);
            }
        }
    }
}
