/*
 * End-to-end xUnit tests that drive the running agent. They write entries into chat rooms at the
 * chat host, publish account commands on the broker, and check the records the agent puts on the
 * web queue. All tests share one Agent fixture, so one agent process and one web queue serve the
 * whole class. Because reading consumes messages, each test reads the queue forward from where the
 * last one stopped. Store entries come back as Contact records and entries from the user's own app
 * as Account records. Expected values match the host's data file, such as the store alias and the
 * products.
 */
using ChatManagerShared;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GalbeNex.Tests
{
    /// <summary>
    /// IClassFixture builds the Agent once for the class, so its constructor's waits run a single
    /// time rather than once per test.
    /// </summary>
    public class AgentTests : IClassFixture<Agent>
    {
        readonly Agent agent;

        public AgentTests(Agent agent)
        {
            this.agent = agent;
        }

        /// <summary>
        /// Builds the Account command the agent consumes from its queue. Data and Detail share the
        /// Id, and Detail.Body is empty for the BotpressCloud source. Note defaults to "7", which
        /// the Direct and Campaign tests expect back on what was sent, while app entries show "0".
        /// </summary>
        static object Queued(string source, long id, string body, string to = Agent.Store, string attachment = "[]", string note = "7", string phone = null) => new
        {
            Cmd = "Account",
            Source = source,
            ToId = to,
            ToName = "Toko",
            Data = new { Id = id, Body = body, Attachment = attachment },
            Detail = new { Id = id, Body = source == "BotpressCloud" ? "" : body, ProcessBy = 1, Note = note },
            Contact = new { AccountId = 1, Phone = phone }
        };

        [Fact]
        public void StoreFirstEntry_ArrivesThroughTheSessionFrame()
        {
            var first = agent.FirstContact;
            // Sender and recipient are the reverse of a user send: the store is SenderId and the
            // user is ToId.
            Assert.Equal((Agent.Store, Agent.UserId, "halo"), (first.SenderId, first.ToId, first.Data.BodyText));
            // The alias and logo come from the host's seller lookup by store code, with the logo
            // URL landing in Detail.Subject.
            Assert.Equal(("Toko Kaos Sejahtera", "https://localhost:5443/file/logo.png"), (first.SenderName, first.Detail.Subject));
        }

        [Fact]
        public void WrongToken_ReportsTheSessionExpired()
        {
            // A second agent with its own account id and queue runs beside the fixture's. It
            // shares the web queue, so its records are told apart by SenderId "2".
            var settings = (JObject)Agent.Settings.DeepClone();
            settings["AccountId"] = 2;
            settings["Accounts"][0]["Id"] = 2;
            settings["Queue_Account"] = "blibli-account-2";
            // The host answers an auth whose cred differs from its token with invalid_token and
            // closes the socket.
            settings["BlibliSession"]["token"] = "wrong-token";
            using var wrong = Agent.Run(settings);
            try
            {
                // Expect discards what it passes, so the SessionExpired record must come after
                // this AgentStatus.
                var status = agent.Expect(m => m.Cmd == "AgentStatus" && m.SenderId == "2");
                Assert.Contains("\"IsExpired\":true", status.Data.Body);
                agent.Expect(m => m.Cmd == "SessionExpired" && m.SenderId == "2");
            }
            finally
            {
                // Disposing the Process does not stop it, so the second agent is killed here even
                // when an assertion fails.
                wrong.Kill();
            }
        }

        [Fact]
        public void StoreEntries_BecomeContactRecords()
        {
            // Image entries become BodyType 3, with the image path carried in Detail.Body.
            agent.Write("""{"senderType":"STORE","type":"IMAGE","image":{"imagePath":"https://localhost:5443/file/chat/TOS-60001/2026/12/TOS-60001_a.png"}}""");
            var image = agent.Expect(m => m.Cmd == "Contact");
            Assert.Equal(3, image.Detail.BodyType);
            Assert.Contains("TOS-60001_a.png", image.Detail.Body);

            // The quoted text before the first || follows the marker, and a reply sets Status 11:
            // "ada stok?||0" gives "boleh[-|<=IdAlias=>|-]ada stok?".
            agent.Write("""{"senderType":"STORE","type":"TEXT","text":{"body":"boleh"},"reply":"ada stok?||0"}""");
            var reply = agent.Expect(m => m.Cmd == "Contact");
            Assert.Equal(("boleh[-|<=IdAlias=>|-]ada stok?", 11), (reply.Data.BodyText, reply.Detail.Status));

            agent.Write("""{"senderType":"STORE","type":"PRODUCT","text":{"body":""},"products":{"0":"KAO-001||TOS-60001","1":"KAO-002||TOS-60001"}}""");
            // Each product becomes its own Contact record, with id and merchant joined by an
            // underscore. Reading until the second record collects both in order.
            var products = agent.Until(m => m.Cmd == "Contact" && m.Data.BodyText == "KAO-002_TOS-60001").Where(m => m.Cmd == "Contact").ToList();
            Assert.Equal(new[] { "KAO-001_TOS-60001", "KAO-002_TOS-60001" }, products.Select(m => m.Data.BodyText));
            var card = JObject.Parse(products[0].Data.BodyHtml);
            // Name, price and stock are not in the entry. They come from the host's product lookup
            // by id and merchant.
            Assert.Equal(("Kaos Polos Hitam", "75000", "12"), ((string)card["Name"], (string)card["Price"], (string)card["Stock"]));
            Assert.Equal(11, products[0].Detail.BodyType);

            // Stickers keep their text as the body and carry the sticker path in Detail.Body.
            agent.Write("""{"senderType":"STORE","type":"STICKER","text":{"body":"mantap"},"stickerPath":"stickers/ok.png"}""");
            var sticker = agent.Expect(m => m.Cmd == "Contact");
            Assert.Equal((7, "mantap"), (sticker.Detail.BodyType, sticker.Data.BodyText));
            Assert.Contains("stickers/ok.png", sticker.Detail.Body);

            // The entry carries only the order id. Name, quantity and discount come from the
            // host's order lookup.
            agent.Write("""{"senderType":"STORE","type":"ORDER","text":{"body":""},"orders":{"0":{"orderId":"ORD-7001"}}}""");
            var order = agent.Expect(m => m.Cmd == "Contact");
            var detail = JObject.Parse(order.Data.BodyHtml);
            Assert.Equal((14, "ORD-7001"), (order.Detail.BodyType, order.Data.BodyText));
            Assert.Equal(("Kaos & 1 +", 5, "5000"), ((string)detail["nama_produk"], (int)detail["jumlah_produk"], (string)detail["diskon"]));
        }

        [Fact]
        public void AppEntries_BecomeSuccessRecordsWithNoAgent()
        {
            // A CUSTOMER entry is the user writing from their own app, so it is reported as a sent
            // Account record with Source Success, Note "0" and the user as sender.
            agent.Write("""{"senderType":"CUSTOMER","type":"TEXT","text":{"body":"dari aplikasi"}}""");
            var text = agent.Expect(m => m.Source == "Success" && m.Cmd == "Account");
            Assert.Equal(("dari aplikasi", "0", Agent.UserId, Agent.Store), (text.Data.BodyText, text.Detail.Note, text.SenderId, text.ToId));

            // With three parts the middle one follows the marker: "Image||foto||1" gives
            // "ya[-|<=IdAlias=>|-]foto".
            agent.Write("""{"senderType":"CUSTOMER","type":"TEXT","text":{"body":"ya"},"reply":"Image||foto||1"}""");
            Assert.Equal("ya[-|<=IdAlias=>|-]foto", agent.Expect(m => m.Cmd == "Account").Data.BodyText);

            // Each card goes out as a product, and the text once.
            agent.Write("""{"senderType":"CUSTOMER","type":"PRODUCT","text":{"body":"yang ini"},"products":{"0":"KAO-001||TOS-60001","1":"KAO-002||TOS-60001"}}""");
            var product = agent.Until(m => m.Cmd == "Account" && m.Data.BodyText == "KAO-002_TOS-60001").Where(m => m.Cmd == "Account").ToList();
            // The text lands between the two cards, with BodyType 1 for the text against 11 for
            // each card.
            Assert.Equal(new[] { ("KAO-001_TOS-60001", 11), ("yang ini", 1), ("KAO-002_TOS-60001", 11) }, product.Select(m => (m.Data.BodyText, m.Detail.BodyType)));
        }

        [Fact]
        public void UnknownOrder_SendsNothingAndTheAgentRunsOn()
        {
            // ORD-0404 is not among the host's orders, so its lookup returns 404. The text written
            // after it proves the agent kept reading.
            agent.Write("""{"senderType":"STORE","type":"ORDER","text":{"body":""},"orders":{"0":{"orderId":"ORD-0404"}}}""");
            agent.Write("""{"senderType":"STORE","type":"TEXT","text":{"body":"masih jalan"}}""");
            var read = agent.Until(m => m.Data?.BodyText == "masih jalan");
            Assert.DoesNotContain(read, m => m.Detail?.BodyType == 14);
        }

        [Fact]
        public void ImagePath_TellsTheSenderWhenTheEntryHasNone()
        {
            // With no senderType, the file name decides the sender: a name starting with the user
            // id is the user's (Account), one starting with the store code is the store's
            // (Contact).
            agent.Write("""{"image":{"imagePath":"https://localhost:5443/file/chat/TOS-60001/2026/12/10001_mine.png"}}""");
            Assert.Equal("Account", agent.Expect(m => m.Data?.BodyText?.EndsWith("10001_mine.png") == true).Cmd);
            agent.Write("""{"image":{"imagePath":"https://localhost:5443/file/chat/TOS-60001/2026/12/TOS-60001_theirs.png"}}""");
            Assert.Equal("Contact", agent.Expect(m => m.Data?.BodyText?.EndsWith("TOS-60001_theirs.png") == true).Cmd);
        }

        [Fact]
        public void DirectMessage_SendsTextAndImagesAndCarriesTheAgent()
        {
            // Two attachments are sent, but only the text and the image record are asserted on
            // below.
            string files = """[{"Filename":"kaos.png","OriginalName":"kaos.png"},{"Filename":"katalog.pdf","OriginalName":"katalog.pdf"}]""";
            agent.Publish(Queued("Direct", 9001, "Stok masih ada kak", attachment: files));
            // Text and image may arrive in either order, so reading stops at the image, keeping
            // whatever Account records came before it.
            var sent = agent.Until(m => m.Cmd == "Account" && m.Detail.BodyType == 3).Where(m => m.Cmd == "Account").ToList();
            // If the image came first, the text is still to come and is read here.
            if (sent.Count == 1) sent.Add(agent.Expect(m => m.Cmd == "Account"));
            Assert.Contains(sent, m => m.Data.BodyText == "Stok masih ada kak");
            // The upload comes back as a URL under the store's chat folder, where the host saves
            // base64 images.
            Assert.Contains(sent, m => m.Data.BodyText.StartsWith("https://localhost:5443/file/chat/TOS-60001/"));
            Assert.All(sent, m => Assert.Equal(("Success", "7", 9001L), (m.Source, m.Detail.Note, m.Data.Id)));

            // A pending record is used once: the same createdDate again carries no agent.
            agent.Publish(Queued("Direct", 9002, "Cukup teks"));
            // The direct send records the Note it was queued with.
            Assert.Equal("7", agent.Expect(m => m.Data?.BodyText == "Cukup teks").Detail.Note);
            agent.Write("""{"senderType":"CUSTOMER","type":"TEXT","text":{"body":"lagi"},"createdDate":9002}""");
            var again = agent.Expect(m => m.Data?.BodyText == "lagi");
            // The later app entry gets Note "0" and Id 0, so it was not matched to the queued
            // send.
            Assert.Equal(("0", 0L), (again.Detail.Note, again.Data.Id));
        }

        [Fact]
        public void Campaign_SendsInOrderSpacedByTheInterval()
        {
            agent.Publish(Queued("Campaign", 9101, "Promo satu"));
            agent.Publish(Queued("Campaign", 9102, "Promo dua"));
            // Campaign sends come back in publish order.
            var first = agent.Expect(m => m.Cmd == "Account");
            var second = agent.Expect(m => m.Cmd == "Account");
            Assert.Equal(("Promo satu", 9101L, "7"), (first.Data.BodyText, first.Data.Id, first.Detail.Note));
            Assert.Equal(("Promo dua", 9102L), (second.Data.BodyText, second.Data.Id));
            // The gap between the records' Created times shows the two sends were spaced rather
            // than sent back to back.
            Assert.True(second.Created - first.Created >= TimeSpan.FromSeconds(0.9));
        }

        [Fact]
        public void BotpressCloud_PayloadsArriveAsFormatted()
        {
            // ToId is only "x", so the account id 1, user id and store code travel in the phone
            // value.
            string phone = "blibli-1-10001-x-TOS-60001";
            var payloads = new[]
            {
                """{"type":"text","payload":{"text":"Halo"}}""",
                """{"type":"choice","payload":{"text":"Pilih","options":[{"label":"Ya","value":"y"},{"label":"Tidak","value":"n"}]}}""",
                """{"type":"carousel","payload":{"items":[{"title":"A","subtitle":"sa","imageUrl":"ua"},{"title":"B","subtitle":"sb","imageUrl":"ub"}]}}""",
                """{"type":"location","payload":{"address":"Jl","latitude":-6.2,"longitude":106.8}}""",
                """{"type":"image","payload":{"imageUrl":"https://localhost:5443/file/kaos.png"}}"""
            };
            foreach (var payload in payloads) agent.Publish(Queued("BotpressCloud", 0, payload, to: "x", phone: phone));
            int count = 0;
            // The five payloads may come back in any order, so reading stops at the fifth Account
            // record and the four texts are compared after an ordinal sort.
            var read = agent.Until(m => m.Cmd == "Account" && ++count == 5).Where(m => m.Cmd == "Account").ToList();
            // Each text payload is rendered under an "Asisten: " prefix. A choice lists each label
            // with the value to type, a carousel lists title, subtitle and image URL per item, and
            // a location becomes a map link at zoom 20.
            Assert.Equal(new[]
            {
                "Asisten: \n- A\nsa\nua\n\n- B\nsb\nub\n",
                "Asisten: Halo",
                "Asisten: Pilih\n- Ya\n    ketik \"y\"\n- Tidak\n    ketik \"n\"",
                "Asisten: https://maps.google.com/maps?q=-6.2,106.8&z=20"
            }, read.Where(m => m.Detail.BodyType == 1).Select(m => m.Data.BodyText).Order(StringComparer.Ordinal));
            // The image payload alone goes out as an image record.
            Assert.Single(read, m => m.Detail.BodyType == 3);
        }

        [Fact]
        public void SendToUnknownStore_PublishesFailed()
        {
            // Counts the agent's established broker sockets, matched by its pid in ss output,
            // before any failure.
            int connections = agent.BrokerConnections();
            agent.Publish(Queued("Direct", 9201, "ke toko lain", to: "NOPE-1"));
            var failed = agent.Expect(m => m.Source == "Failed");
            // The failed record keeps the target, the conversation id built as user id, underscore
            // and store code, the text, and the queued Id.
            Assert.Equal(("NOPE-1", "10001_NOPE-1", "ke toko lain", 9201L), (failed.ToId, failed.CvrId, failed.Detail.Body, failed.Data.Id));
            // Subject carries the host's 404 text for the unknown store.
            Assert.Contains("unknown store", failed.Detail.Subject);

            // Another failure opens no further connection to the broker.
            agent.Publish(Queued("Direct", 9202, "lagi ke toko lain", to: "NOPE-1"));
            agent.Expect(m => m.Source == "Failed");
            Assert.Equal(connections, agent.BrokerConnections());
        }

        [Fact]
        public void Bot_AnswersStoreTextsUntilUpdateBotTurnsItOff()
        {
            // The account is taken from the agent's own settings and re-sent with only BotActive
            // changed, so every other field matches what the agent started with.
            var account = Agent.Settings["Accounts"][0].ToObject<Account>();
            account.BotActive = 1;
            agent.Publish(new { Cmd = "UpdateBot", Data = new { Body = JsonConvert.SerializeObject(account) } });
            // The test waits on no record confirming UpdateBot, so a fixed pause lets the agent
            // apply it before the next entry.
            Thread.Sleep(1500);
            agent.Write("""{"senderType":"STORE","type":"TEXT","text":{"body":"harga?"}}""");
            // The host's bot echoes the text, and the agent sends the echo as an Account record.
            Assert.Equal("Account", agent.Expect(m => m.Data?.BodyText == "You wrote: harga?").Cmd);

            account.BotActive = 0;
            agent.Publish(new { Cmd = "UpdateBot", Data = new { Body = JsonConvert.SerializeObject(account) } });
            Thread.Sleep(1500);
            agent.Write("""{"senderType":"STORE","type":"TEXT","text":{"body":"tanpa bot"}}""");
            // After a pause, the CUSTOMER entry acts as a marker: a bot reply to "tanpa bot" would
            // be read before it.
            Thread.Sleep(1500);
            agent.Write("""{"senderType":"CUSTOMER","type":"TEXT","text":{"body":"penanda"}}""");
            var read = agent.Until(m => m.Data?.BodyText == "penanda");
            Assert.Contains(read, m => m.Data?.BodyText == "tanpa bot");
            Assert.DoesNotContain(read, m => m.Data?.BodyText == "You wrote: tanpa bot");
        }
    }
}
