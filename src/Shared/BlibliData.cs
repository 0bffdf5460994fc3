using ChatManagerShared;
using Newtonsoft.Json;

namespace BlibliData
{
    /// <summary>
    /// What the agent needs of its chat session: the socket's host, the auth token it logs in
    /// with and the cookies of the HTTP API.
    /// </summary>
    public class BlibliSessionStorage
    {
        public string token { get; set; }
        public string cookies { get; set; }
        public string urlWs { get; set; }
    }

    /// <summary>
    /// Sends queued messages one after another, in the order they were added, a random
    /// IntervalMin..IntervalMax seconds apart, without holding up the caller.
    /// </summary>
    public class BlibliOutbox
    {
        public int IntervalMin, IntervalMax;
        public Func<string, string, long, string, Task> sendMessageText;
        public Func<string, string, string, long, long, long, string, string, Task> sendMessageImg;
        private Task queue = Task.CompletedTask;

        public BlibliOutbox(Account account, int intervalMin, int intervalMax)
        {
            IntervalMin = intervalMin;
            IntervalMax = intervalMax;
        }

        public void AddMessage(List<IdNama> to, List<string> messages, List<ObsalinFile> files, bool priority, long dataId, long resultId, long processBy)
        {
            lock (this)
            {
                queue = queue.ContinueWith(_ => Send(to, messages, files, dataId, resultId, processBy)).Unwrap();
            }
        }

        private async Task Send(List<IdNama> to, List<string> messages, List<ObsalinFile> files, long dataId, long resultId, long processBy)
        {
            foreach (var contact in to)
            {
                foreach (var message in messages.Where(m => !string.IsNullOrEmpty(m)))
                {
                    await sendMessageText(message, contact.Id, dataId, null);
                    await Pause();
                }
                foreach (var file in files)
                {
                    await sendMessageImg(file.Filename, contact.Id, contact.Name, dataId, resultId, processBy, null, null);
                    await Pause();
                }
            }
        }

        private Task Pause() => Task.Delay(TimeSpan.FromSeconds(Random.Shared.Next(IntervalMin, IntervalMax + 1)));
    }

    /// <summary>
    /// One socket frame's payload: p, the path written, and d, the chat entry.
    /// </summary>
    public class BlibliChatRoomsSessionbRecieve
    {
        public string p { get; set; }
        public BlibliChatRoomsSessiond2Recieve d { get; set; }
    }

    /// <summary>
    /// A chat entry. An entry of a user's session list carries its type and text under chat.
    /// </summary>
    public class BlibliChatRoomsSessiond2Recieve
    {
        public string chatId { get; set; }
        public string type { get; set; }
        public string sender { get; set; }
        public string senderType { get; set; }
        public BlibliChatImage image { get; set; }
        public BlibliChatRoomsSessioncreatedTextRecieve text { get; set; }
        public string reply { get; set; }
        public string base64 { get; set; }
        public string stickerPath { get; set; }
        public BlibliChatProducts products { get; set; }
        public BlibliChatOrders orders { get; set; }
        public long createdDate { get; set; }
        public BlibliChatSession chat { get; set; }
    }

    public class BlibliChatImage
    {
        public string imagePath { get; set; }
    }

    public class BlibliChatRoomsSessioncreatedTextRecieve
    {
        public string body { get; set; }
    }

    // Product refs "<id>||<merchant>" in slots "0" to "2".
    public class BlibliChatProducts
    {
        [JsonProperty("0")] public string Nol { get; set; }
        [JsonProperty("1")] public string Satu { get; set; }
        [JsonProperty("2")] public string Dua { get; set; }
    }

    public class BlibliChatOrders
    {
        [JsonProperty("0")] public BlibliChatOrder Nol { get; set; }
    }

    public class BlibliChatOrder
    {
        public string orderId { get; set; }
    }

    public class BlibliChatSession
    {
        public string type { get; set; }
        public BlibliChatRoomsSessioncreatedTextRecieve text { get; set; }
    }

    public class Produk
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Image { get; set; }
        public string Url { get; set; }
        public string Price { get; set; }
        public string Stock { get; set; }
        public string Notes { get; set; }
    }

    /// <summary>
    /// One line of an order.
    /// </summary>
    public class Item2
    {
        public string Sku { get; set; }
        public Item2Product Product { get; set; }
    }

    public class Item2Product
    {
        public int Quantity { get; set; }
        public string Name { get; set; }
        public string Price { get; set; }
        public string Image { get; set; }
        public string UrlName { get; set; }
    }
}
