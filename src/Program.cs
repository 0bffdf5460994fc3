/*
 * Turns chat events into queue records and publishes them as JSON to one RabbitMQ queue, whose
 * name is ChatM.Queue_Web joined to the configured domain with a dash. RabbitAccount maps an
 * incoming message into a Campaign, a CampaignResult and a CampaignContact, wraps them in a
 * RabbitMsg marked "Success", and publishes it through a RabbitMQAgent. RabbitAccountFailed builds
 * the same envelope for a failed send, marked "Failed", carrying the error text and the target
 * ids. Both read shared static state: the account name, ChatM.CurrentUser for tenant and secret,
 * and ChatM settings for the queue, the broker and the message TTL. Each method tracks a Step
 * counter so that a logged error shows how far it got.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Websocket.Client;
using ChatManagerShared;
using BlibliData;
using static ChatManagerShared.ChatM;
using Newtonsoft.Json;
using System.Collections.Generic;
using RabbitMQ.Client;
using Serilog;
using Newtonsoft.Json.Linq;
using System.Data.Common;
using System.Net.WebSockets;
using ChatManagerShared.Helpers;

namespace GalbeNex
{
    public partial class Program
    {
        public static AxInbox Inbox = null;
        public static BlibliOutbox Outbox = null;
        public static Chatbot Bot = null;
        public static Chatbot InboxBot = null;
        public static DateTime lastEmail = DateTime.Now;
        public static int emailCount = 0;
        /// <summary>
        /// Unlike the null fields above, these session stores are created when the type is
        /// initialised, so they are available before any setup runs.
        /// </summary>
        public static ChatSessions Session = new ChatSessions();
        public static BlibliSessionStorage BlibliSession = new BlibliSessionStorage();
        /// <summary>
        /// Starts unsignalled; anything waiting on it blocks until Set is called.
        /// </summary>
        public static readonly ManualResetEvent ExitEvent = new ManualResetEvent(false);
        public static List<ListRabbit> ListPsnRbt = new List<ListRabbit>();
        public static string id_user = "";
        public static object objUserBlibli = null;
        public static string Cookies = null;
        public static string AkunIdPesanPertama = null;
        public static string KontakIdPesanPertama = null;
        public static bool IsExpired = true;
        static int TimeReconnected = 15;
        static int MaxReconnected = 3;
        static int CountReconnected = 0;
        static bool IsRunningReconnect = false;
        static bool IsConnected = true;
        /// <summary>
        /// Each source is created once; after Cancel it stays cancelled, so reuse needs a new
        /// instance.
        /// </summary>
        static CancellationTokenSource cancellationTokenSourceReconnect = new CancellationTokenSource();
        static CancellationTokenSource cancellationTokenPing = new CancellationTokenSource();
        static long? LastLogSend = 0;

        /// <summary>
        /// Builds a RabbitMsg from an incoming chat message and publishes it. fromSeller swaps the
        /// sender and receiver ids taken from message.p and replaces the chat id in Detail.Subject
        /// with a fixed icon address. msgId becomes Data.Id, AgentId goes into Detail.Note, and for
        /// PRODUCT and ORDER messages pesanProduk and idProductCustom supply the HTML body and the
        /// alias.
        /// </summary>
        public static async Task RabbitAccount(BlibliChatRoomsSessionbRecieve message, Account account, string pesanProduk, string AgentId="0",long msgId=0, bool dariCRM = false,string idProductCustom= "", bool fromSeller = false)
        {
            // Updated before each stage and written into every error log, so a failure can be
            // traced to the block that threw.
            int Step = 0;
            try
            {
                Step = 1;
                // RabbitMQ reads x-message-ttl as a per-queue message lifetime in milliseconds,
                // taken here from ChatM.RabbitExpired.
                var argm = new Dictionary<string, object> {
                    { "x-message-ttl", ChatM.RabbitExpired},
                };
                // Built outside the inner try, so a failure here reaches the outer catch and is
                // logged with step 1. The queue name must match the one used by BasicPublish
                // below.
                RabbitMQAgent rabbitMQAgent = new RabbitMQAgent(Program.clientAgent, Program.Account, ChatM.Queue_Web + "-" + ChatM.Cfg.Rabbit_Domain, true, false, false, argm);
                Step = 2;
                RabbitMsg LstQueue = new();
                Campaign Data = new();
                CampaignResult Detail = new();
                CampaignContact Contact = new();
                try
                {
                    Step = 3;
                    Data.Id = msgId;

                    Data.Name = null;
                    Data.Desc = "";
                    Data.Status = 0;
                    Data.Start = DateTime.Now.ToUniversalTime();
                    Data.End = DateTime.Now.ToUniversalTime();
                    Data.ChannelId = 1502;
                    Data.ChannelNm = getAccountName();
                    Data.AccountIds = "0";
                    Data.ListIds = "0";
                    Data.Tags = "";
                    Data.Subject = "";
                    Data.ShortLink = 0;
                    Data.BodyType = 0;
                    Data.Body = "";
                    Data.BodyHtml = "";
                    Data.Attachment = "[]";
                    Data.DataExcel = null;
                    Data.DataLookupBy = null;
                    Data.ColumnExcel = "";

                    Step = 4;
                    Detail.Id = 0;
                    Detail.CampaignId = 0;
                    Detail.ContactId = 0;
                    Detail.Subject = fromSeller ? "https://seller.blibli.com/module/seller-chat/static/img/male-icon-min.2510465d.svg" : message.d.chatId;

                    // The image check runs before the type check, so a message that carries an
                    // image is handled as an image whatever its type says.
                    string type = message?.d?.type;
                    if (message?.d?.image != null)
                    {
                        Step = 5;
                        Dictionary<string, object> ImgContact = new() {
                            {"Filename", message.d.image.imagePath},
                            {"OriginalName", ""},
                            {"FileSize", ""},
                        };
                        // Body type codes set in this method: 3 image, 1 text, 11 product, 14
                        // order, 7 sticker.
                        Detail.BodyType = 3;
                        Detail.Body = JsonConvert.SerializeObject(ImgContact);

                        string idAlias = message?.d?.image?.imagePath ?? "";

                        // The order of the Replace calls matters. For the reply "0||hi||0", "||1"
                        // and "Image||" do not match, "0||" gives "hi||0", and "||0" gives "hi",
                        // so BodyText becomes the alias plus "[-|<=IdAlias=>|-]hi".
                        Data.BodyText = message?.d?.reply != null
                            ? $"{idAlias}[-|<=IdAlias=>|-]{message.d.reply.Replace("||1", "").Replace("Image||", "").Replace("0||", "").Replace("||0", "")}"
                            : idAlias;

                    }
                    else if (!string.IsNullOrEmpty(type))
                    {
                        // The comparison is case-sensitive. Any other type, or an empty type
                        // without an image, leaves Detail.Body and Data.BodyText unassigned here,
                        // but the record is still published.
                        if (type == "TEXT")
                        {
                            Step = 6;
                            Detail.BodyType = 1;
                            // text is dereferenced without a null check, so a TEXT message with no
                            // text throws into the inner catch and nothing is published.
                            Detail.Body = message.d.text.body;
                            string idAlias = message?.d?.text?.body ?? "";
                            Data.BodyText =
                            message?.d?.reply != null
                            ? $"{idAlias}[-|<=IdAlias=>|-]{message.d.reply.Replace("||1", "").Replace("Image||", "").Replace("0||", "").Replace("||0", "")}"
                            : idAlias;
                        }
                        else if (type == "PRODUCT")
                        {
                            Step = 8;
                            Detail.BodyType = 11;
                            // For products the content is placed in Data.BodyHtml, not in
                            // Detail.Body, which this branch leaves unassigned.
                            Data.BodyHtml = pesanProduk;
                            string idAlias = idProductCustom ?? "";

                            // Product and order replies strip the same markers as the text, image
                            // and sticker branches.
                            Data.BodyText = message?.d?.reply != null
                            ? $"{idAlias}[-|<=IdAlias=>|-]{message.d.reply.Replace("||1", "").Replace("Image||", "").Replace("0||", "").Replace("||0", "")}"
                            : idAlias;
                        }
                        else if (type == "ORDER")
                        {
                            Step = 8;
                            Detail.BodyType = 14;
                            Data.BodyHtml = pesanProduk;
                            string idAlias = idProductCustom ?? "";

                            Data.BodyText = message?.d?.reply != null
                            ? $"{idAlias}[-|<=IdAlias=>|-]{message.d.reply.Replace("||1", "").Replace("Image||", "").Replace("0||", "").Replace("||0", "")}"
                            : idAlias;
                        }
                        else if (type == "STICKER")
                        {
                            Step = 8;
                            // The sticker body is JSON with Text and Filename. Reply is added only
                            // when present, and unlike BodyText it keeps its raw markers.
                            var StickerContact = new Dictionary<string, object>();
                            StickerContact.Add("Text", message.d.text?.body);
                            StickerContact.Add("Filename", $"{message.d.stickerPath}");
                            if (message.d.reply != null)
                            {
                                StickerContact.Add("Reply", $"{message.d.reply}");
                            }
                            Detail.BodyType = 7;
                            Detail.Body = JsonConvert.SerializeObject(StickerContact);
                            string idAlias = message?.d?.text?.body ?? "";
                            Data.BodyText = message?.d?.reply != null
                            ? $"{idAlias}[-|<=IdAlias=>|-]{message.d.reply.Replace("||1", "").Replace("Image||", "").Replace("0||", "").Replace("||0", "")}"
                            : idAlias;
                        }
                    }

                    // A reply marks the record with status 11 instead of 1.
                    Detail.Status = message?.d?.reply != null ? 11 : 1;
                    Detail.Tags = "";
                    Detail.IsRead = 0;
                    Detail.ReadDate = null;
                    Detail.Created = DateTime.Now.ToUniversalTime();
                    Detail.Sent = null;
                    Detail.Up = DateTime.Now.ToUniversalTime();
                    // A null account throws here and is caught by the inner catch.
                    Detail.ProcessBy = account.Id;
                    Detail.Note = AgentId;

                    Step = 9;
                    Contact.Id = 0;
                    // Assumes message.d is not null; a null d throws here and the record is not
                    // published.
                    Contact.Name = message.d.sender;
                    Contact.Phone = null;
                    Contact.Email = null;
                    Contact.ExtId = null;
                    Contact.Username = null;
                    Contact.AccesHash = null;
                    Step = 10;
                    LstQueue.Id = IdGenerator2.NextId();
                    LstQueue.TenantId = ChatM.CurrentUser.TenantId;
                    LstQueue.Secret = ChatM.CurrentUser.Secret;
                    LstQueue.Cmd = "Account";
                    LstQueue.Source = "Success";
                    // A message with no p, or with fewer than three segments or no "_", throws
                    // here; the inner catch logs it and nothing is published.
                    var p = message?.p;
                    // Example: p "x/y/111_222" gives splitP[2] "111_222" and rsP ["111","222"], so
                    // the sender is 111 and the receiver is 222, or the other way round when
                    // fromSeller is true.
                    var splitP = p.Split("/");
                    var rsP = splitP[2].Split("_");
                        string sndr_id = fromSeller ? rsP[1] : rsP[0];
                        string rcvr_id = fromSeller ? rsP[0] : rsP[1];

                    LstQueue.SenderId = sndr_id;
                    // The sender name is the account name even when fromSeller swaps the ids.
                    LstQueue.SenderName = getAccountName();
                    LstQueue.ToId = rcvr_id;
                    LstQueue.ToName = message.d.sender;
                    LstQueue.Data = Data;
                    LstQueue.Detail = Detail;
                    LstQueue.Created = DateTime.Now.ToUniversalTime();
                    LstQueue.Contact = Contact;

                }
                catch (Exception ex)
                {
                    Log.Error($"RabbitAccount step {Step}: {ex.Message}", "Error");
                    // Returning here skips the publish, so a half-built record is never sent.
                    return;
                }
                // A failure in BasicPublish is logged by the outer catch with step 99.
                Step = 99;
                rabbitMQAgent.BasicPublish("", ChatM.Queue_Web + "-" + ChatM.Cfg.Rabbit_Domain, null, JsonConvert.SerializeObject(LstQueue));
            }
            catch (Exception e)
            {
                Log.Error($"RabbitAccount step {Step}: {e.Message}", "Error");
            }
        }

        /// <summary>
        /// Publishes a "Failed" record for a message that could not be delivered. to and cvrId
        /// identify the target, errorMsg goes into Detail.Subject, message becomes Detail.Body, and
        /// tipeText chooses the body type.
        /// </summary>
        public static async Task RabbitAccountFailed(string to,string cvrId, string message, long accountId,bool tipeText,long msgId,string errorMsg)
        {
            int Step = 0;
            try
            {
                Step = 1;
                // Automatic recovery lets the client reconnect after network drops. The factory is
                // only used when the shared connection below is missing or closed.
                var factory = new ConnectionFactory
                {
                    HostName = ChatM.Cfg.Rabbit_HostName,
                    Port = ChatM.Rabbit_Port,
                    UserName = ChatM.Rabbit_UserName,
                    Password = ChatM.Rabbit_Password,
                    VirtualHost = "/",
                    AutomaticRecoveryEnabled = true
                };
                Step = 2;
                // A new connection and channel are opened only when the shared ChatM ones are
                // missing or closed, so repeated failures reuse them.
                if (ChatM._connection == null || !ChatM._connection.IsOpen)
                    ChatM._connection = factory.CreateConnection();
                Step = 3;
                if (ChatM._channel == null || ChatM._channel.IsClosed)
                    ChatM._channel = ChatM._connection.CreateModel();
                Step = 4;
                var argm = new Dictionary<string, Object> {
                    { "x-message-ttl", ChatM.RabbitExpired},
                };
                // Built after the shared connection and channel checks, so a broker outage fails
                // earlier, at step 2 or 3.
                RabbitMQAgent rabbitMQAgent = new RabbitMQAgent(Program.clientAgent, Program.Account, ChatM.Queue_Web + "-" + ChatM.Cfg.Rabbit_Domain, true, false, false, argm);
                Step = 5;
                RabbitMsg LstQueue = new();
                Campaign Data = new();
                CampaignResult Detail = new();
                CampaignContact Contact = new();
                try
                {
                    Step = 6;
                    Data.Id = msgId;

                    Data.Name = null;
                    Data.Desc = "";
                    Data.Status = 0;
                    Data.Start = DateTime.Now.ToUniversalTime();
                    Data.End = DateTime.Now.ToUniversalTime();
                    Data.ChannelId = 1502;
                    Data.ChannelNm = getAccountName();
                    Data.AccountIds = "0";
                    Data.ListIds = "0";
                    Data.Tags = "";
                    Data.Subject = "";
                    Data.ShortLink = 0;
                    Data.BodyType = 0;
                    Data.Body = "";
                    // BodyText is set to an empty string here, unlike in RabbitAccount, where it
                    // comes from the message.
                    Data.BodyText = "";
                    Data.BodyHtml = "";
                    Data.Attachment = "[]";
                    Data.DataExcel = null;
                    Data.DataLookupBy = null;
                    Data.ColumnExcel = "";

                    Step = 7;
                    Detail.Id = 0;
                    Detail.CampaignId = 0;
                    Detail.ContactId = 0;
                    Detail.Subject = errorMsg;
                    // true gives code 1, as for text in RabbitAccount; false gives code 3, the
                    // image code there.
                    Detail.BodyType = tipeText ? 1 : 3;
                    Detail.Body = message;
                    Detail.Status = 1;
                    Detail.Tags = "";
                    Detail.IsRead = 0;
                    Detail.ReadDate = null;
                    Detail.Created = DateTime.Now.ToUniversalTime();
                    Detail.Sent = null;
                    Detail.Up = DateTime.Now.ToUniversalTime();
                    Detail.ProcessBy = accountId;
                    Detail.Note = null;

                    Step = 8;
                    Contact.Id = 0;
                    Contact.Name = null;
                    Contact.Phone = null;
                    Contact.Email = null;
                    Contact.ExtId = null;
                    Contact.Username = null;
                    Contact.AccesHash = null;
                    Step = 9;
                    LstQueue.Id = IdGenerator2.NextId();
                    LstQueue.TenantId = ChatM.CurrentUser.TenantId;
                    LstQueue.Secret = ChatM.CurrentUser.Secret;
                    LstQueue.Cmd = "Account";
                    // Source is what tells these records apart from the "Success" records built by
                    // RabbitAccount on the same queue.
                    LstQueue.Source = "Failed";
                    LstQueue.SenderId = null;
                    LstQueue.SenderName = "";
                    LstQueue.ToId = to;
                    // Only failure records set CvrId; RabbitAccount leaves it at its default.
                    LstQueue.CvrId = cvrId;
                    LstQueue.ToName = null;
                    LstQueue.Data = Data;
                    LstQueue.Detail = Detail;
                    LstQueue.Created = DateTime.Now.ToUniversalTime();
                    LstQueue.Contact = Contact;
                }
                catch (Exception e)
                {
                    Log.Error($"RabbitAccountFailed step {Step}: {e.Message}", "Error");
                }
                Step = 99;
                // Unlike in RabbitAccount, the record is published even if building it failed
                // partway.
                rabbitMQAgent.BasicPublish("", ChatM.Queue_Web + "-" + ChatM.Cfg.Rabbit_Domain, null, JsonConvert.SerializeObject(LstQueue));
            }
            catch (Exception e)
            {
                Log.Error($"RabbitAccountFailed step {Step}: {e.Message}", "Error");
            }
        }

        public static async Task<RsApi<List<BotResponse>>> RabbitAccountBOT(string to, object msg, Account account, string TipeMsg = "text", string urlFile = "https://id.inbox-service.example/Inbox/img/product-not-found.png")
        {
            // Returns a result built with its parameterless constructor, and none of the
            // parameters are read, so callers get whatever defaults RsApi sets.
            return new();
        }
    }
}
