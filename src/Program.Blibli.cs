using System.Text;
using BlibliData;
using ChatManagerShared;
using ChatManagerShared.RequestModels;
using Newtonsoft.Json;
using Serilog;
using static GalbeNex.Models.ChatBlibli;

namespace GalbeNex
{
    public partial class Program
    {
        static readonly HttpClient Http = new HttpClient(new HttpClientHandler { UseCookies = false });
        static readonly string[] ImageExtensions = { ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp" };

        /// <summary>
        /// Calls the chat host's HTTP API with the session's cookies; a refused call throws.
        /// </summary>
        static async Task<T> BlibliApi<T>(HttpMethod method, string path, object body = null)
        {
            var request = new HttpRequestMessage(method, ChatM.Cfg.BlibliApi + path);
            request.Headers.Add("Cookie", Cookies);
            if (body != null) request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            using var response = await Http.SendAsync(request);
            string text = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode) throw new HttpRequestException($"{(int)response.StatusCode} {text}");
            return JsonConvert.DeserializeObject<T>(text);
        }

        // A lookup: null when the host has no answer.
        static async Task<T> BlibliGet<T>(string path) where T : class
        {
            try
            {
                return await BlibliApi<T>(HttpMethod.Get, path);
            }
            catch (Exception e)
            {
                Log.Warning("Chat host {0}: {1}", path, e.Message);
                return null;
            }
        }

        public static Task<SellerInfo> GetSellerInfo(string storeCode) => BlibliGet<SellerInfo>($"seller/{Uri.EscapeDataString(storeCode)}");

        public static Task<ProductInfo> GetProductInfo(string id, string merchant) => BlibliGet<ProductInfo>($"product/{Uri.EscapeDataString(id)}?merchant={Uri.EscapeDataString(merchant)}");

        public static Task<InvoiceInfo> GetInvoiceInfo(string orderId) => BlibliGet<InvoiceInfo>($"order/{Uri.EscapeDataString(orderId)}");

        // A send to the store's room; an entry with no createdDate of its own is dated now.
        static Task PostToRoom(string to, SendMessageRequest request)
        {
            if (request.createdDate == 0) request.createdDate = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            return BlibliApi<object>(HttpMethod.Post, $"message/{Uri.EscapeDataString(to)}", request);
        }

        /// <summary>
        /// Sends a text to the store's room, as a reply to IdAlias when given. The entry's
        /// createdDate is msgId, or else the IdPesan of the pending record for this text, so that
        /// its echo finds that record. A refused send publishes RabbitAccountFailed.
        /// </summary>
        public static async Task SendMessageText(string text, string to, long msgId = 0, string IdAlias = null)
        {
            long id = msgId != 0 ? msgId : ListPsnRbt.FirstOrDefault(x => x.IdTo == to && x.Pesan == text)?.IdPesan ?? 0;
            try
            {
                await PostToRoom(to, new SendMessageRequest { type = "TEXT", text = text, reply = IdAlias, createdDate = id });
            }
            catch (Exception e)
            {
                Log.Error($"SendMessageText to {to}: {e.Message}");
                await RabbitAccountFailed(to, $"{id_user}_{to}", text, Account.Id, true, id, e.Message);
            }
        }

        /// <summary>
        /// Fetches the image at url and sends it to the store's room. With an agent id in note,
        /// the send is recorded as pending under msgId first. A failure publishes
        /// RabbitAccountFailed.
        /// </summary>
        public static async Task SendMessageImage(string url, string to, string toName, long msgId, long resultId, long processBy, string note, string IdAlias)
        {
            var pending = new ListRabbit { IdTo = to, IdFrom = processBy.ToString(), IdAgent = note, IdPesan = msgId, Pesan = url };
            if (note != null) ListPsnRbt.Add(pending);
            try
            {
                byte[] image = await Http.GetByteArrayAsync(url);
                await PostToRoom(to, new SendMessageRequest
                {
                    type = "IMAGE",
                    image = Convert.ToBase64String(image),
                    fileName = Path.GetFileName(new Uri(url).LocalPath),
                    reply = IdAlias,
                    createdDate = msgId
                });
            }
            catch (Exception e)
            {
                ListPsnRbt.Remove(pending);
                Log.Error($"SendMessageImage to {to}: {e.Message}");
                await RabbitAccountFailed(to, $"{id_user}_{to}", url, Account.Id, false, msgId, e.Message);
            }
        }

        /// <summary>
        /// Sends one bot reply to the store.
        /// </summary>
        public static async Task sendMessage(string to, BotResponse reply)
        {
            if (reply.type == "image") await SendMessageImage(reply.imageUrl, to, "", 0, 0, Account.Id, null, null);
            else await SendMessageText(reply.text, to);
        }

        /// <summary>
        /// Publishes a store's entry on the web queue as a "Contact" record, built by
        /// RabbitAccount's rules with the store as the sender; a text then goes to the bot.
        /// </summary>
        public static async Task RabbitContact(BlibliChatRoomsSessionbRecieve message, Account account, string pesanProduk, string idProductCustom, bool fromSeller)
        {
            try
            {
                var d = message.d;
                string reply = d.reply?.Replace("||1", "").Replace("Image||", "").Replace("0||", "").Replace("||0", "");
                string Alias(string idAlias, string rep) => d.reply != null ? $"{idAlias}[-|<=IdAlias=>|-]{rep}" : idAlias;
                var Data = new Campaign
                {
                    Desc = "", Start = DateTime.Now.ToUniversalTime(), End = DateTime.Now.ToUniversalTime(), ChannelId = 1502,
                    ChannelNm = getAccountName(), AccountIds = "0", ListIds = "0", Tags = "", Subject = "", Body = "",
                    BodyHtml = "", Attachment = "[]", ColumnExcel = ""
                };
                var Detail = new CampaignResult
                {
                    Subject = fromSeller ? "https://seller.blibli.com/module/seller-chat/static/img/male-icon-min.2510465d.svg" : d.chatId,
                    Status = d.reply != null ? 11 : 1, Tags = "", Created = DateTime.Now.ToUniversalTime(),
                    Up = DateTime.Now.ToUniversalTime(), ProcessBy = account.Id, Note = "0"
                };
                if (d.image != null)
                {
                    Detail.BodyType = 3;
                    Detail.Body = JsonConvert.SerializeObject(new Dictionary<string, object> { { "Filename", d.image.imagePath }, { "OriginalName", "" }, { "FileSize", "" } });
                    Data.BodyText = Alias(d.image.imagePath ?? "", reply);
                }
                else if (d.type == "TEXT")
                {
                    Detail.BodyType = 1;
                    Detail.Body = d.text.body;
                    Data.BodyText = Alias(d.text.body ?? "", reply);
                }
                else if (d.type == "PRODUCT" || d.type == "ORDER")
                {
                    Detail.BodyType = d.type == "PRODUCT" ? 11 : 14;
                    Data.BodyHtml = pesanProduk;
                    Data.BodyText = Alias(idProductCustom ?? "", reply);
                }
                else if (d.type == "STICKER")
                {
                    var sticker = new Dictionary<string, object> { { "Text", d.text?.body }, { "Filename", $"{d.stickerPath}" } };
                    if (d.reply != null) sticker.Add("Reply", d.reply);
                    Detail.BodyType = 7;
                    Detail.Body = JsonConvert.SerializeObject(sticker);
                    Data.BodyText = Alias(d.text?.body ?? "", reply);
                }
                // The room segment is "<user id>_<store code>".
                var ids = message.p.Split("/")[2].Split("_");
                PublishWeb(new RabbitMsg
                {
                    Cmd = "Contact", Source = "Success", SenderId = ids[1], SenderName = d.sender, ToId = ids[0],
                    ToName = getAccountName(), Data = Data, Detail = Detail, Contact = new CampaignContact { Name = d.sender, ExtId = ids[1] }
                });
                if (d.image == null && d.type == "TEXT" && InboxBot != null) await Inbox.ReceiveMessage(ids[1], d.text.body);
            }
            catch (Exception e)
            {
                Log.Error($"RabbitContact: {e.Message}");
            }
        }

        public static string GenerateRandom() => Guid.NewGuid().ToString("N");

        public static string getAccountName() => Account?.Name;

        public static bool IsImage(string extension) => ImageExtensions.Contains(extension.ToLowerInvariant());
    }
}
