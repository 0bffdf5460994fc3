/*
 * Starts or restarts one account's chat connection over a WebSocket and wires the connection's
 * events into the rest of the program. A repeated Start first tears down the previous client and
 * clears its per-connection state. Then, for the new connection, it saves the session, builds the
 * shared Outbox, Inbox and optional bot once, creates a client that never reconnects by itself,
 * and subscribes handlers that report status, send expiry emails and start manual reconnects.
 * UpdateBot swaps in a changed account and rebuilds or drops the bot without touching the socket.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using GalbeNex.Models;
using Serilog;
using Serilog.Extensions.Logging;
using ChatManagerShared;
using static ChatManagerShared.ChatM;
using System.Reactive.Linq;
using Newtonsoft.Json;
using Websocket.Client;
using SixLabors.ImageSharp;
using static ChatManagerShared.EmailHelper;
using static GalbeNex.Models.ChatBlibli;
using ChatManagerShared.RequestModels;

namespace GalbeNex
{
    public partial class Program
    {
        public static async Task Start()
        {
            // Records how far startup got, so the outer catch logs the last stage reached; a throw
            // while building the client is logged as step 5.
            int step = 0;
            try
            {
                // A non-null client means Start already ran, so this is a restart.
                bool restart = client != null;
                if (client != null)
                {
                    // Stop and Dispose are each wrapped separately so that a broken old socket
                    // cannot abort the restart.
                    try
                    {
                        if (client.IsRunning)
                        {
                            await client.StopOrFail(WebSocketCloseStatus.NormalClosure, "Stopping");
                        }
                    }
                    catch (Exception) { }
                    try
                    {
                        client.Dispose();
                    }
                    catch (Exception) { }
                    client = null!;
                }
                // Replaces the global logger before anything else logs, so every later message
                // goes through this account's logger.
                Log.Logger = ChatM.GetSerilogsAgent("Blibli", Account.Name);
                // A repeated Start begins the new socket with no first-message ids and no ping.
                if (restart)
                {
                    AkunIdPesanPertama = null;
                    KontakIdPesanPertama = null;
                    StopSendingPing();
                }
                step = 1;
                SerilogLoggerFactory loggerFactory = new SerilogLoggerFactory(Log.Logger, false, null);
                #region Save session
                try
                {
                    // The path is built by plain concatenation, so PathSessions must end with a
                    // directory separator. The file is overwritten on every Start, and a failed
                    // write is only logged.
                    File.WriteAllText($"{PathSessions}ChatBlibliCom-{Account.Id}.json", JsonConvert.SerializeObject(Session));

                }
                catch (System.Exception e)
                {
                    Log.Error("Error save session to json file, {0}", e.Message);
                }
                #endregion
                #region Init class
                // Outbox and Inbox are built only on the first Start. A restart keeps them, along
                // with the interval values they were constructed with.
                if (Outbox == null)
                {
                    Outbox = new(
                     Account,
                     Session.IntervalMin,
                     Session.IntervalMax
                    );
                    Outbox.sendMessageText = SendMessageText;
                    Outbox.sendMessageImg = SendMessageImage;
                }
                if (Inbox == null)
                {
                    Inbox = new(Account);
                    Inbox.sendMessage = sendMessage;
                    Inbox.rabbitAccountBOT = RabbitAccountBOT;
                }
                // Cookies are re-read from BlibliSession on every Start, including restarts.
                Cookies = BlibliSession.cookies;
                step = 2;
                Log.Debug("|=======================|");
                Log.Debug("|      CHAT BLIBLI      |");
                Log.Debug("|=======================|");

                // Start builds the bot only while InboxBot is still null; later changes to it go
                // through UpdateBot.
                if (Account.BotActive == 1)
                {
                    // init bot
                    if (InboxBot == null)
                    {
                        Log.Debug("Init bot...");
                        Bot = new Chatbot(
                            Account.BotName,
                            Account.BotEngine,
                            Account.BotEndpoint,
                            Account.BotChannel,
                            Account.BotUsername,
                            Account.BotPassword,
                            Account.BotOptions,
                            Account.Channel!
                        );
                        // A failed BotInit is only logged, and the bot is still assigned and wired
                        // into the Inbox.
                        RsApi<object> resBotInit = await Bot.BotInit();
                        InboxBot = Bot;
                        Inbox.botProcess = InboxBot.BotProcess;
                        if (resBotInit.IsError) Log.Error(resBotInit.ErrMsg);
                        else Log.Debug(resBotInit.Output);
                    }
                }
                #endregion
                step = 3;
                // The client calls this factory for each connection it opens, so every socket gets
                // the 5-second keep-alive.
                var ClientFactory = () =>
                {
                    var client = new ClientWebSocket
                    {
                        Options =
                        {
                            KeepAliveInterval = TimeSpan.FromSeconds(5),
                        }
                    };

                    return client;
                };

                #region Init BlibliSession
                step = 4;
                // An empty host falls back to a fixed default, which is written back so later
                // Starts reuse it.
                Program.BlibliSession.urlWs = string.IsNullOrEmpty(Program.BlibliSession.urlWs) ?
                    "s-apse1b-nss-501.asia-southeast1.firebasedatabase.app" :
                    Program.BlibliSession.urlWs;
                var url = new Uri($"wss://{Program.BlibliSession.urlWs}/.ws?v=5&ns=mta-app");
                #endregion

                #region Init WebsocketClient
                step = 5;
                // Automatic reconnection and every timeout are turned off. Reconnecting is driven
                // only by the disconnection and start-failure handlers below, through
                // ReconnectWebsocketClient.
                client = new WebsocketClient(url, ClientFactory)
                {
                    Name = "",
                    IsReconnectionEnabled = false,
                    ReconnectTimeout = null,
                    LostReconnectTimeout = null,
                    ErrorReconnectTimeout = null,
                };
                #region ReconnectionHappened
                step = 6;
                client.ReconnectionHappened.Subscribe(async info =>
                {
                    // The handler receives the connection type. Lost marks the session expired,
                    // and any other type is treated as a successful connect that logs in and
                    // fetches account info.
                    IsRunningReconnect = false;
                    if (info.Type == ReconnectionType.Lost)
                    {
                        IsExpired = true;
                        SendChangeStatus(new ObsalinAgent()
                        {
                            IsReady = true,
                            IsExpired = true
                        });
                        await SendSessionExpired();
                    }
                    else
                    {
                        IsExpired = false;
                        Log.Information("\x1B[92mConnected to Socket \x1B[97m");

                        // Login keeps pinging until the socket drops, so it runs on its own.
                        await Task.Run(() => { _ = Login(client); });
                        await GetAccountInfo();
                    }

                });
                #endregion

                #region DisconnectionHappened
                step = 7;
                // Every disconnection stops pinging and reports the session as expired, whatever
                // its type; the type only selects the follow-up.
                client.DisconnectionHappened.Subscribe(info =>
                {
                    StopSendingPing();
                    IsExpired = true;

                    SendChangeStatus(new ObsalinAgent()
                    {
                        IsReady = true,
                        IsExpired = true
                    });
                    Log.Warning("\x1B[91mSocket Disconnected,\x1B[97m type: {type} {1}", info.Type.ToString()!, info.Exception?.Message);
                    // Disconnects of type ByUser get no follow-up, so stopping the old client
                    // during a restart triggers no email or reconnect.
                    if (info.Type != DisconnectionType.ByUser)
                    {
                        if (info.Type == DisconnectionType.Lost || info.Type == DisconnectionType.ByServer)
                        {
                            SendSessionExpired();
                            // The first Lost or ByServer disconnect emails at once, and later ones
                            // only when more than six hours have passed since the last email. For
                            // example, with the last email at 08:00, a drop at 13:59 sends
                            // nothing, while one at 14:01 sends and moves lastEmail to 14:01.
                            if (emailCount == 0)
                            {
                                emailCount++;
                                lastEmail = DateTime.Now;
                                EmailHelper.SendNotifSessionExpire(CurrentUser.Email!, CurrentUser, Account);
                            }
                            else
                            {
                                var dateplus = lastEmail.AddHours(6);
                                if (dateplus < DateTime.Now)
                                {
                                    emailCount++;
                                    lastEmail = DateTime.Now;
                                    EmailHelper.SendNotifSessionExpire(CurrentUser.Email!, CurrentUser, Account);
                                }
                            }

                        }
                        else
                        {
                            // IsConnected is cleared before reconnecting, so a second disconnect
                            // in the same outage does not start another reconnect loop. Each loop
                            // gets a fresh token source after StopReconnectWebsocketClient is
                            // called.
                            if (IsConnected)
                            {
                                IsConnected = false;
                                StopReconnectWebsocketClient();
                                cancellationTokenSourceReconnect = new CancellationTokenSource();
                                ReconnectWebsocketClient(cancellationTokenSourceReconnect.Token);
                            }
                        }
                    }
                });
                #endregion

                #region MessageRecieved
                step = 8;
                client.MessageReceived.Subscribe(msg =>
                {
                    // Every incoming frame goes to PesanMasuk together with the current account.
                    PesanMasuk(Program.Account, msg);
                });

                #endregion

                #region start websocket
                step = 9;
                try
                {
                    // A failed start is handled here, not in the outer catch. It reports the
                    // session as expired and starts the same guarded reconnect as a non-server
                    // disconnect.
                    await client.StartOrFail();

                }
                catch (Exception ex)
                {
                    StopSendingPing();
                    SendChangeStatus(new ObsalinAgent()
                    {
                        IsReady = true,
                        IsExpired = true
                    });
                    if (IsConnected)
                    {
                        IsConnected = false;
                        Log.Error("Cant Start Websocket {0}", ex.Message);
                        StopReconnectWebsocketClient();
                        cancellationTokenSourceReconnect = new CancellationTokenSource();
                        ReconnectWebsocketClient(cancellationTokenSourceReconnect.Token);
                    }
                }
                #endregion
                #endregion

                step = 11;
                // Blocks for up to 10 seconds, or until ExitEvent is signalled, before Start
                // returns.
                ExitEvent.WaitOne(10000);
            }
            catch (Exception ex)
            {
                Log.Error("Start step {step}: {ErrMsg}", step, ex.Message);
            }
        }

        /// <summary>
        /// Because the method is async void, callers cannot await the bot rebuild. Every exception
        /// is caught and logged with the step reached.
        /// </summary>
        public static async void UpdateBot(Account account)
        {
            int step = 0;
            try
            {
                // The account is replaced first, so it changes even when the bot rebuild below
                // fails.
                Account = account;
                step = 1;

                #region init bot
                if (Account.BotActive==1)
                {
                    Log.Debug("Init bot...");
                    Bot = new Chatbot(
                        account.BotName,
                        account.BotEngine,
                        account.BotEndpoint,
                        account.BotChannel,
                        account.BotUsername,
                        account.BotPassword,
                        account.BotOptions,
                        account.Channel!
                    );
                    var resBotInit = await Bot.BotInit();
                    InboxBot = Bot;
                    // This assumes Start has already created Inbox. Otherwise this line throws,
                    // and the error is logged as step 1.
                    Inbox!.botProcess = InboxBot.BotProcess;
                    if (resBotInit.IsError) Log.Error("{0}", resBotInit.ErrMsg);
                    else Log.Debug("{0}", resBotInit.Output);
                }
                else
                {
                    // Clearing Bot and InboxBot stops the bot from being used through them, but
                    // Inbox.botProcess is left as it is.
                    Bot = null;
                    InboxBot = null;
                    Log.Debug("Successfully deactivated bot");
                }
                #endregion
            }
            catch (Exception ex)
            {
                Log.Error("UpdateBot step {step}: {ErrMsg}", step, ex.Message);
            }
        }

    }
}
