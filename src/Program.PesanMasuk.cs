/*
 * Handles each text frame received on an account's websocket. Frames that parse as a bare number
 * or fail to parse as JSON are dropped, and frames whose obj.d.b.s reports a token state update
 * IsExpired or IsConnected and pass a status object to SendChangeStatus. Frames whose obj.d.b.p
 * names this user's chat room are deserialized into a typed message, the sender is worked out, and
 * product and order references are looked up with GetProductInfo and GetInvoiceInfo. Store
 * messages are then passed to RabbitContact and all others to RabbitAccount. The shared static
 * values KontakIdPesanPertama, AkunIdPesanPertama, ListPsnRbt and LastLogSend carry state from one
 * frame to the next.
 */
using BlibliData;

using ChatManagerShared;
using static ChatManagerShared.ChatM;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RabbitMQ.Client;
using Serilog;
using System.Net.NetworkInformation;
using Websocket.Client;

namespace GalbeNex
{
    public partial class Program
    {
        /// <summary>
        /// Processes one frame for the given account and returns once it has been forwarded,
        /// ignored, or has failed. Errors from the steps are caught in the method and logged; they
        /// are not thrown to the caller. Several inner failures end the call with a bare return and
        /// no log line. The account object is passed through unchanged to RabbitContact or
        /// RabbitAccount.
        /// </summary>
        public static async Task PesanMasuk(Account account, ResponseMessage message)
        {
            // Progress marker read only by the two catch blocks. Store-side branches set 5 to 12
            // and account-side branches set 13 to 20, so a logged step shows which branch was
            // running when an exception occurred. The ORDER branches leave it at the value set
            // before them.
            var step = 0;
            try
            {
                step = 1;
                // The raw text is kept because the AkunIdPesanPertama lookup further down parses
                // it again from scratch.
                string m = message.Text;

                // A frame whose whole text parses as a long, such as "42", skips every branch
                // below, so the method does nothing for it.
                if (!long.TryParse(m, out _))
                {
                    dynamic obj = null;
                    try
                    {
                        // Deserializing to dynamic gives a JToken tree, so the later obj.d.b.s and
                        // obj.d.b.p accesses are resolved at run time rather than checked at
                        // compile time.
                        obj = JsonConvert.DeserializeObject<dynamic>(m);
                    }
                    catch (Exception)
                    {
                        // Text that is not valid JSON ends up as null, and the check below then
                        // skips all processing without logging anything.
                        obj = null;
                    }

                    // All later work needs obj.d.b. Frames without it, or with d set to JSON null,
                    // are ignored.
                    if (obj != null && obj.d != null && obj.d.b != null)
                    {
                        // Either token state marks the session as expired. The status object sent
                        // here has IsReady and IsExpired both set to true.
                        if (obj.d.b.s == "expired_token" || obj.d.b.s == "invalid_token")
                        {
                            IsExpired = true;
                            ChatM.ObsalinAgent temp = new ChatM.ObsalinAgent();
                            temp.IsReady = true;
                            temp.IsExpired = true;
                            SendChangeStatus(temp);
                            // The return after the expiry notice means a frame that carries a
                            // token error is never treated as a chat message, even if it also has
                            // obj.d.b.p.
                            await SendSessionExpired();
                            return;
                        }

                        // Unlike the expiry case this does not return, so an "ok" frame still goes
                        // on to the path checks below.
                        if (obj.d.b.s == "ok")
                        {
                            IsConnected = true;
                            ChatM.ObsalinAgent temp = new ChatM.ObsalinAgent();
                            temp.IsReady = true;
                            temp.IsExpired = false;
                            SendChangeStatus(temp);
                        }

                        // Assigning the dynamic value to a string converts the JValue. A missing p
                        // gives null, and the IsNullOrEmpty test below then skips the frame.
                        string path = obj.d.b.p;

                        if (!string.IsNullOrEmpty(path))
                        {
                            // Set to true only when a session frame is rewritten into a chat-room
                            // path. It later switches typeB to come from msgContent.d.chat and
                            // copies the rewritten path into msgContent.p.
                            bool IsSimpan = false;

                            // Step 2 covers the customer-session handling. An exception inside it
                            // is logged with this step and processing then continues with path as
                            // it was.
                            step = 2;
                            // This is a substring test. It matches any path that contains the
                            // segment sequence built from id_user, wherever that sequence appears.
                            if (path.Contains("sellerChat/customerChatSessions" + "/" + id_user + "/sessions/"))
                            {
                                try
                                {
                                    // obj.d.b is serialized and parsed back into a separate
                                    // dynamic object. Its storeCode and customerId can then be
                                    // read with null-conditional access, which yields null rather
                                    // than throwing when a level is missing.
                                    string x = JsonConvert.SerializeObject(obj.d.b);
                                    dynamic feedback = JsonConvert.DeserializeObject<dynamic>(x);
                                    string storeCode = feedback?.d?.storeCode;

                                    if (!string.IsNullOrEmpty(storeCode))
                                    {
                                        // This call is awaited for every session frame that has a
                                        // non-empty storeCode, whether or not the frame is then
                                        // rewritten below.
                                        await BlibliChatRooms(storeCode);

                                        // Only the first session frame where this user is the
                                        // customer gets rewritten. Setting KontakIdPesanPertama to
                                        // a non-null marker stops later session frames from doing
                                        // it again until a repeated Start clears it.
                                        if (feedback?.d?.customerId == id_user && KontakIdPesanPertama == null)
                                        {
                                            KontakIdPesanPertama = "sudah ada";
                                            IsSimpan = true;
                                            path = "sellerChat/chatRooms" + "/" + id_user + "_" + storeCode;
                                        }
                                    }
                                }
                                catch (Exception ex1)
                                {
                                    // Only the message is logged. Because path keeps its original
                                    // session value in this case, it normally fails the chat-room
                                    // test below and the frame ends without forwarding.
                                    Log.Error($"PesanMasuk Step {step} Message: {ex1.Message}");
                                }
                            }

                            // Step 3 covers parsing the chat-room frame. Both a rewritten session
                            // path and a direct chat-room path reach this test.
                            step = 3;
                            // For a rewritten frame, path now starts with sellerChat/chatRooms/
                            // followed by id_user, so it always passes this substring test.
                            if (path.Contains("sellerChat/chatRooms" + "/" + id_user))
                            {
                                // Splits on "/" and takes the third segment. For
                                // "sellerChat/chatRooms/123_ABC", segments[2] is "123_ABC", so
                                // rcvr_id is "ABC". A path with fewer than
                                // three segments, or a segment with no underscore, throws here,
                                // and the outer catch logs it with step 3.
                                string[] segments = path.Split("/");
                                string[] roomIds = segments[2].Split("_");
                                string rcvr_id = roomIds[1];

                                // This default object is replaced by the deserialized one. If
                                // deserialization throws, the method returns before the default is
                                // used.
                                BlibliChatRoomsSessionbRecieve msgContent = new BlibliChatRoomsSessionbRecieve();

                                // Only obj.d.b is deserialized into the typed message, so
                                // msgContent.p and msgContent.d correspond to obj.d.b.p and
                                // obj.d.b.d.
                                string payload = JsonConvert.SerializeObject(obj.d.b);

                                try
                                {
                                    // KontakIdPesanPertama stays set after the first rewrite.
                                    // While AkunIdPesanPertama is null, every later chat-room
                                    // frame therefore gets a chatId from GenerateRandom here, and
                                    // the key lookup below is skipped.
                                    msgContent = JsonConvert.DeserializeObject<BlibliChatRoomsSessionbRecieve>(payload);
                                    if (msgContent.d != null)
                                        if (KontakIdPesanPertama != null && AkunIdPesanPertama == null)
                                            msgContent.d.chatId = GenerateRandom();
                                }
                                catch (Exception)
                                {
                                    // A payload that cannot be deserialized into the typed message
                                    // ends the call silently, with no log entry.
                                    return;
                                }

                                // When msgContent.d is null nothing is forwarded, and the method
                                // ends after this block.
                                if (msgContent.d != null)
                                {
                                    // The lookup below only runs when the frame had no chatId and
                                    // none was generated above.
                                    if (msgContent.d.chatId == null)
                                    {
                                        try
                                        {
                                            // The raw text is parsed again as a JObject so that
                                            // json.d.b.d can be indexed by a run-time key rather
                                            // than mapped to a fixed type.
                                            dynamic json = JObject.Parse(m);
                                            dynamic chatData = json.d.b.d;
                                            if (AkunIdPesanPertama != null)
                                            {
                                                // When AkunIdPesanPertama is not a key of chatData
                                                // the indexer yields null. It serializes to "null"
                                                // and deserializes back to null, so msgContent.d is
                                                // kept and AkunIdPesanPertama stays set for a later
                                                // frame.
                                                dynamic chatEntry = chatData[AkunIdPesanPertama];
                                                string objAll = JsonConvert.SerializeObject(chatEntry);
                                                var objnew = JsonConvert.DeserializeObject<BlibliChatRoomsSessiond2Recieve>(objAll);
                                                if (objnew != null)
                                                {
                                                    msgContent.d = objnew;
                                                    // Clearing the key after a successful match means
                                                    // only one frame uses it. Later frames fall back to
                                                    // the random chatId above while KontakIdPesanPertama
                                                    // is set.
                                                    AkunIdPesanPertama = null;
                                                }
                                            }
                                        }
                                        catch (Exception)
                                        {
                                            // Any failure while parsing or indexing, for example
                                            // chatData not being an object, ends the call without
                                            // a log line.
                                            return;
                                        }
                                    }

                                    string SenderCom = "";
                                    try
                                    {
                                        // msgContent.d is known to be non-null at this point. An
                                        // exception here would still end the call without logging.
                                        SenderCom = msgContent.d.senderType;
                                    }
                                    catch (Exception)
                                    {
                                        return;
                                    }

                                    #region "Search Sender From Url Image"
                                    // Used only when the frame has no senderType. The sender is
                                    // then inferred from the image file name, and a frame with no
                                    // image keeps an empty SenderCom, which leads to the
                                    // account-side branch below.
                                    if (string.IsNullOrEmpty(SenderCom))
                                    {
                                        if (msgContent.d?.image != null)
                                        {
                                            string check_Image = msgContent.d?.image.imagePath;
                                            // A null imagePath throws on Split. The outer catch
                                            // then logs it with step 3.
                                            string[] check_Image_Array = check_Image.Split("/");

                                            // Only a path with exactly nine segments is used. For
                                            // example "/a/b/c/d/e/f/g/555_x.jpg" splits into an
                                            // empty first segment, seven folders and "555_x.jpg"
                                            // at index 8.
                                            if (check_Image_Array.Length == 9)
                                            {
                                                string check_Image_Filename = check_Image_Array[8];
                                                var nm = check_Image_Filename.Split("_");
                                                if (nm.Length > 0)
                                                {
                                                    // Split always returns at least one piece, so the
                                                    // part before the first underscore is compared with
                                                    // id_user. With id_user "555" the example above
                                                    // gives CUSTOMER, and any other prefix gives STORE.
                                                    if (nm[0] != id_user)
                                                    {
                                                        SenderCom = "STORE";
                                                    }
                                                    else
                                                    {
                                                        SenderCom = "CUSTOMER";
                                                    }
                                                }
                                                // The type is forced to IMAGE for every nine-segment
                                                // image path, whatever type the frame carried.
                                                msgContent.d.type = "IMAGE";
                                            }
                                        }
                                    }
                                    #endregion

                                    // typeB is the type used to choose the branch below. It is
                                    // taken from msgContent.d.type unless the frame was rewritten.
                                    string typeB = msgContent.d.type;
                                    if (IsSimpan)
                                    {
                                        // A rewritten session frame keeps its type in
                                        // msgContent.d.chat. A null msgContent.d.chat throws here
                                        // and is logged with step 3.
                                        typeB = msgContent.d.chat.type;

                                        // The rewritten chat-room path is stored on the message so
                                        // that RabbitContact and RabbitAccount receive it rather
                                        // than the original session path.
                                        msgContent.p = path;
                                        msgContent.d.type = typeB;

                                        if (typeB == "TEXT")
                                        {
                                            // The text is copied by serializing it and
                                            // deserializing it into the text type, because
                                            // msgContent.d.chat.text and msgContent.d.text are
                                            // different classes. Once msgContent.d.text is set,
                                            // the text branches below can handle the rewritten
                                            // frame.
                                            string mss = JsonConvert.SerializeObject(msgContent.d.chat.text);
                                            msgContent.d.text = JsonConvert.DeserializeObject<BlibliChatRoomsSessioncreatedTextRecieve>(mss);
                                        }
                                    }

                                    // Only the exact value "STORE" takes the store-side path,
                                    // which goes through RabbitContact. "CUSTOMER", an empty
                                    // string or any other value takes the account-side path
                                    // through RabbitAccount.
                                    if (SenderCom == "STORE")
                                    {
                                        if (msgContent.d != null)
                                        {
                                            // When the lookup succeeds, sender becomes the store
                                            // alias and chatId becomes the logo URL, overwriting
                                            // any random chatId set earlier. When it returns null,
                                            // both keep their values from the frame.
                                            var sellerInformation = await GetSellerInfo(rcvr_id);
                                            if (sellerInformation != null)
                                            {
                                                msgContent.d.sender = sellerInformation.aliasName;
                                                msgContent.d.chatId = sellerInformation.logoUrl;
                                            }

                                            // Step 5 covers the store-side dispatch. The image,
                                            // reply and text checks below are exclusive and are
                                            // tried in that order, so a frame that has both an
                                            // image and a reply is handled only as an image.
                                            step = 5;
                                            #region "
                                            if (msgContent.d.image != null)
                                            {
                                                // An image frame whose type is empty or not IMAGE
                                                // forwards nothing on this side.
                                                if (!string.IsNullOrEmpty(typeB))
                                                {
                                                    if (typeB == "IMAGE")
                                                    {
                                                        string pathImage = msgContent.d.image.imagePath;
                                                        Log.Information($"From: {rcvr_id} | To {getAccountName()} | Image Content: {pathImage}");
                                                        // Plain image, text, reply and sticker messages pass
                                                        // two empty strings because they carry no extra
                                                        // payload or key. The product and order branches
                                                        // fill these two arguments.
                                                        await RabbitContact(msgContent, account, "", "", false);
                                                    }
                                                }
                                            }
                                            else if (msgContent.d.reply != null)
                                            {
                                                // A reply is matched by typeB. A type outside the
                                                // five handled below forwards nothing.
                                                if (!string.IsNullOrEmpty(typeB))
                                                {
                                                    if (typeB == "TEXT")
                                                    {
                                                        // Step 7. msgContent.d.text must be present for a
                                                        // TEXT reply, because reading body from a null
                                                        // msgContent.d.text throws and the outer catch logs
                                                        // step 7.
                                                        step = 7;
                                                        var pesan = msgContent.d.text.body;
                                                        Log.Information($"From: {rcvr_id} | To: {getAccountName()} | Reply From Text With Text: {pesan}");
                                                        await RabbitContact(msgContent, account, "", "", false);
                                                    }
                                                    else if (typeB == "IMAGE")
                                                    {
                                                        step = 8;
                                                        // The log line includes the full base64 value of an
                                                        // image reply, so its length grows with the image.
                                                        var pesan = msgContent.d.base64;
                                                        Log.Information($"From: {rcvr_id} | To: {getAccountName()} | Reply From Text With Image: {pesan}");
                                                        await RabbitContact(msgContent, account, "", "", false);
                                                    }
                                                    else if (typeB == "PRODUCT")
                                                    {
                                                        step = 9;
                                                        // The dictionary always holds three entries, so
                                                        // value_idProduk always has length 3 and the length
                                                        // check below always passes. Missing slots appear as
                                                        // null values.
                                                        Dictionary<string, string> idProduk = new Dictionary<string, string>();

                                                        idProduk["0"] = msgContent?.d?.products?.Nol;
                                                        idProduk["1"] = msgContent?.d?.products?.Satu;
                                                        idProduk["2"] = msgContent?.d?.products?.Dua;
                                                        string[] value_idProduk = idProduk.Values.ToArray();

                                                        Produk produk_ = new Produk();

                                                        if (value_idProduk.Length > 0)
                                                        {
                                                            foreach (var vo in value_idProduk)
                                                            {
                                                                // The return ends the whole method, not just the
                                                                // loop. With Nol set to "P1||M9" and Satu null, one
                                                                // card is forwarded and the call then returns at the
                                                                // second slot.
                                                                if (string.IsNullOrEmpty(vo)) return;
                                                                // Each ref is "<id>||<merchant>". For "P1||M9",
                                                                // external_id is "P1", external_merchant is "M9",
                                                                // and the forwarded key is "P1_M9". A ref with no
                                                                // "||" throws when refParts[1] is read.
                                                                string[] refParts = vo.Split("||");
                                                                var external_id = refParts[0];
                                                                var external_merchant = refParts[1];

                                                                // Each product reference triggers its own awaited
                                                                // lookup. Cards are therefore forwarded one at a
                                                                // time, each after its lookup completes.
                                                                var product_Information = await GetProductInfo(external_id, external_merchant);
                                                                // When the lookup returns null, an empty product is
                                                                // sent for this ref.
                                                                if (product_Information != null)
                                                                {
                                                                    // Image is the first image's Full value, or null
                                                                    // when there are no images. Stock and Price are
                                                                    // converted to strings for the card.
                                                                    produk_ = new Produk()
                                                                    {
                                                                        Id = external_id,
                                                                        Name = product_Information?.Data?.Name,
                                                                        Image = (product_Information?.Data?.Images.Length > 0) ? product_Information.Data.Images[0].Full : null,
                                                                        Url = product_Information?.Data?.Url,
                                                                        Price = Convert.ToString(product_Information?.Data?.Price?.Offered),
                                                                        Stock = product_Information?.Data?.Stock.ToString(),
                                                                        Notes = product_Information?.Data?.UniqueSellingPoint
                                                                    };
                                                                }
                                                                else produk_ = new Produk();

                                                                // After a successful seller lookup this is the store
                                                                // alias, so the log shows the alias rather than the
                                                                // account name used by the other branches.
                                                                string namePengirim = msgContent.d.sender;
                                                                Log.Information($"From: {rcvr_id} | To: {namePengirim} | Product: {product_Information?.Data?.Name}");

                                                                // Each card goes out as its own call, carrying the
                                                                // serialized product and the key
                                                                // external_id_external_merchant. Three filled slots
                                                                // produce three calls.
                                                                await RabbitContact(msgContent, account, JsonConvert.SerializeObject(produk_), $"{external_id}_{external_merchant}", false);
                                                            }
                                                        }
                                                    }
                                                    else if (typeB == "STICKER")
                                                    {
                                                        // Step 12 is also used by the store-side text
                                                        // sticker branch and by the account-side reply
                                                        // sticker branch, so a logged step 12 can come from
                                                        // any of the three.
                                                        step = 12;
                                                        var pesan = msgContent.d.stickerPath;
                                                        Log.Information($"From: {rcvr_id} | To: {getAccountName()} | StickerPath: {pesan}");
                                                        await RabbitContact(msgContent, account, "", "", false);
                                                    }
                                                    else if (typeB == "ORDER")
                                                    {
                                                        // Only slot "0" is filled, so at most one order is
                                                        // handled per frame. An empty order id returns
                                                        // before GetInvoiceInfo is called.
                                                        Dictionary<string, string> idOrder = new Dictionary<string, string>();

                                                        idOrder["0"] = msgContent?.d?.orders?.Nol?.orderId;
                                                        string[] value_idOrder = idOrder.Values.ToArray();

                                                        foreach (var vo in value_idOrder)
                                                        {
                                                            if (string.IsNullOrEmpty(vo)) return;

                                                            // A null invoice result skips everything below, and
                                                            // nothing is forwarded for the order.
                                                            var attributes = await GetInvoiceInfo(vo);

                                                            List<Dictionary<string, object>> ids = new List<Dictionary<string, object>>();
                                                            // totalQty adds up Quantity across every item. Items
                                                            // with quantities 2 and 3 give jumlah_produk 5.
                                                            var totalQty = 0;
                                                            if (attributes != null)
                                                            {
                                                                // Each item becomes a dictionary with its quantity,
                                                                // name, price, image and a product URL built from
                                                                // UrlName and Sku. Price and image fall back to
                                                                // empty strings.
                                                                foreach (Item2 row in attributes.Data.Items)
                                                                {
                                                                    var Product = new Dictionary<string, object>();
                                                                    Product.Add("Jumlah", row.Product.Quantity);
                                                                    Product.Add("Nama", row.Product.Name);
                                                                    Product.Add("harga", row.Product.Price ?? "");
                                                                    Product.Add("img", row.Product.Image ?? "");
                                                                    Product.Add("url", $"https://blibli.com/p/{row.Product.UrlName}/is--{row.Sku}");
                                                                    ids.Add(Product);
                                                                    totalQty += row.Product.Quantity;
                                                                }

                                                                // An invoice with no items builds no summary and
                                                                // forwards nothing. It is skipped silently, without
                                                                // a log.
                                                                if (attributes.Data?.Items.Count > 0)
                                                                {

                                                                    var photo_info = new Dictionary<string, object>();
                                                                    photo_info.Add("Filename", attributes.Data.Items[0].Product.Image ?? "");
                                                                    photo_info.Add("OriginalName", "");
                                                                    photo_info.Add("FileSize", "");

                                                                    var Detail = new Dictionary<string, object>();
                                                                    Detail.Add("foto", JsonConvert.SerializeObject(photo_info));
                                                                    Detail.Add("items", JsonConvert.SerializeObject(ids));
                                                                    // The title is the first item's name followed by a
                                                                    // count of the other items. For three items named
                                                                    // starting with "Kaos" it becomes "Kaos & 2 +"; for
                                                                    // one item the null suffix adds nothing and it stays
                                                                    // "Kaos".
                                                                    Detail.Add("nama_produk", $"{attributes.Data.Items[0].Product.Name}" +
                                                                    $"{(attributes.Data?.Items.Count > 1 ? $" & {(attributes.Data?.Items.Count - 1)} +" : null)}");
                                                                    Detail.Add("id_pesanan", attributes.Data?.Id);
                                                                    Detail.Add("total_harga", attributes.Data?.Payment.TotalAmount ?? "");
                                                                    // Strips every "-" from the shipping discount, so
                                                                    // "-5000" becomes "5000". A null ShippingDiscount
                                                                    // stays null.
                                                                    Detail.Add("diskon", attributes.Data?.Payment?.ShippingDiscount?.Replace("-", ""));
                                                                    Detail.Add("pajak", attributes.Data?.Payment?.OriginalPlatformFee);
                                                                    Detail.Add("ongkir", attributes.Data?.Payment?.OriginalTotalShippingCostAmount);
                                                                    Detail.Add("jumlah_produk", totalQty);
                                                                    // The status value "X" is replaced with "canceled".
                                                                    // Any other status is passed through as it stands.
                                                                    Detail.Add("status_order", attributes.Data?.Status == "X" ? "canceled" : attributes.Data?.Status);
                                                                    Detail.Add("mata_uang", "Rp ");
                                                                    Detail.Add("url_invoice", $"https://www.blibli.com/member/order/retail/{attributes.Data?.Id}");

                                                                    Log.Information($"From: {rcvr_id} | To: {getAccountName()} | Order: {attributes?.Data?.Id}");
                                                                    // The summary dictionary is serialized as the
                                                                    // payload, and the invoice id is used as the key, or
                                                                    // an empty string when it is null.
                                                                    await RabbitContact(msgContent, account, JsonConvert.SerializeObject(Detail), attributes.Data?.Id ?? "", false);
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                            else if (msgContent.d.text != null)
                                            {
                                                // Reached only when the frame has neither an image
                                                // nor a reply. Rewritten session frames with TEXT
                                                // type arrive here through the copied
                                                // msgContent.d.text.
                                                if (!string.IsNullOrEmpty(typeB))
                                                {
                                                    if (typeB == "TEXT")
                                                    {
                                                        step = 10;
                                                        // Step 10. The body is logged, and the whole message
                                                        // is forwarded with no extra payload.
                                                        var pesan = msgContent.d.text.body;
                                                        Log.Information($"From: {rcvr_id} | To: {getAccountName()} | Text: {pesan}");
                                                        await RabbitContact(msgContent, account, "", "", false);
                                                    }
                                                    else if (typeB == "PRODUCT")
                                                    {
                                                        // Step 11. This repeats the reply PRODUCT handling.
                                                        // The only difference is that its log names the
                                                        // account rather than msgContent.d.sender.
                                                        step = 11;
                                                        Dictionary<string, string> idProduk = new Dictionary<string, string>();

                                                        idProduk["0"] = msgContent?.d?.products?.Nol;
                                                        idProduk["1"] = msgContent?.d?.products?.Satu;
                                                        idProduk["2"] = msgContent?.d?.products?.Dua;
                                                        string[] value_idProduk = idProduk.Values.ToArray();

                                                        Produk produk_ = new Produk();

                                                        if (value_idProduk.Length > 0)
                                                        {
                                                            foreach (var vo in value_idProduk)
                                                            {
                                                                // As in the other product loops, an empty slot
                                                                // returns from the method, and cards already sent in
                                                                // this loop are not undone.
                                                                if (string.IsNullOrEmpty(vo)) return;
                                                                string[] refParts = vo.Split("||");
                                                                var external_id = refParts[0];
                                                                var external_merchant = refParts[1];

                                                                var product_Information = await GetProductInfo(external_id, external_merchant);
                                                                if (product_Information != null)
                                                                {
                                                                    produk_ = new Produk()
                                                                    {
                                                                        Id = external_id,
                                                                        Name = product_Information?.Data?.Name,
                                                                        Image = (product_Information?.Data?.Images.Length > 0) ? product_Information.Data.Images[0].Full : null,
                                                                        Url = product_Information?.Data?.Url,
                                                                        Price = Convert.ToString(product_Information?.Data?.Price?.Offered),
                                                                        Stock = product_Information?.Data?.Stock.ToString(),
                                                                        Notes = product_Information?.Data?.UniqueSellingPoint
                                                                    };
                                                                }
                                                                else produk_ = new Produk();

                                                                // The product name is read with null-conditional
                                                                // access, so a failed lookup logs an empty name
                                                                // while an empty card is still forwarded below.
                                                                Log.Information($"From: {rcvr_id} | To: {getAccountName()} | Product: {product_Information?.Data?.Name}");

                                                                await RabbitContact(msgContent, account, JsonConvert.SerializeObject(produk_), $"{external_id}_{external_merchant}", false);
                                                            }
                                                        }
                                                    }
                                                    else if (typeB == "STICKER")
                                                    {
                                                        step = 12;
                                                        // nama is msgContent.d.sender, which is the store
                                                        // alias when the seller lookup earlier succeeded.
                                                        var nama = msgContent.d.sender;
                                                        var pesan = msgContent.d.stickerPath;
                                                        Log.Information($"From: {rcvr_id} | To: {nama} | StickerPath: {pesan}");
                                                        await RabbitContact(msgContent, account, "", "", false);
                                                    }
                                                    else if (typeB == "ORDER")
                                                    {
                                                        // This is the same single-order summary as the reply
                                                        // ORDER branch, sent through RabbitContact with the
                                                        // invoice id as the key.
                                                        Dictionary<string, string> idOrder = new Dictionary<string, string>();

                                                        idOrder["0"] = msgContent?.d?.orders?.Nol?.orderId;
                                                        string[] value_idOrder = idOrder.Values.ToArray();

                                                        foreach (var vo in value_idOrder)
                                                        {
                                                            if (string.IsNullOrEmpty(vo)) return;

                                                            var attributes = await GetInvoiceInfo(vo);

                                                            List<Dictionary<string, object>> ids = new List<Dictionary<string, object>>();
                                                            var totalQty = 0;
                                                            if (attributes != null)
                                                            {

                                                                // attributes.Data.Items is used without a null
                                                                // check. A null Data or Items throws here and is
                                                                // logged with the step last set, which is 5.
                                                                foreach (Item2 row in attributes.Data.Items)
                                                                {
                                                                    var Product = new Dictionary<string, object>();
                                                                    Product.Add("Jumlah", row.Product.Quantity);
                                                                    Product.Add("Nama", row.Product.Name);
                                                                    Product.Add("harga", row.Product.Price ?? "");
                                                                    Product.Add("img", row.Product.Image ?? "");
                                                                    Product.Add("url", $"https://blibli.com/p/{row.Product.UrlName}/is--{row.Sku}");
                                                                    ids.Add(Product);
                                                                    totalQty += row.Product.Quantity;
                                                                }

                                                                if (attributes.Data?.Items.Count > 0)
                                                                {

                                                                    var photo_info = new Dictionary<string, object>();
                                                                    photo_info.Add("Filename", attributes.Data.Items[0].Product.Image ?? "");
                                                                    photo_info.Add("OriginalName", "");
                                                                    photo_info.Add("FileSize", "");

                                                                    var Detail = new Dictionary<string, object>();
                                                                    Detail.Add("foto", JsonConvert.SerializeObject(photo_info));
                                                                    Detail.Add("items", JsonConvert.SerializeObject(ids));
                                                                    // The same title rule applies: the first item name,
                                                                    // plus " & N +" when N further items follow.
                                                                    Detail.Add("nama_produk", $"{attributes.Data.Items[0].Product.Name}" +
                                                                    $"{(attributes.Data?.Items.Count > 1 ? $" & {(attributes.Data?.Items.Count - 1)} +" : null)}");
                                                                    Detail.Add("id_pesanan", attributes.Data?.Id);
                                                                    Detail.Add("total_harga", attributes.Data?.Payment.TotalAmount ?? "");
                                                                    // Every "-" is removed from the discount. A null
                                                                    // value stays null.
                                                                    Detail.Add("diskon", attributes.Data?.Payment?.ShippingDiscount?.Replace("-", ""));
                                                                    Detail.Add("pajak", attributes.Data?.Payment?.OriginalPlatformFee);
                                                                    Detail.Add("ongkir", attributes.Data?.Payment?.OriginalTotalShippingCostAmount);
                                                                    Detail.Add("jumlah_produk", totalQty);
                                                                    Detail.Add("status_order", attributes.Data?.Status == "X" ? "canceled" : attributes.Data?.Status);
                                                                    Detail.Add("mata_uang", "Rp ");
                                                                    Detail.Add("url_invoice", $"https://www.blibli.com/member/order/retail/{attributes.Data?.Id}");

                                                                    Log.Information($"From: {rcvr_id} | To: {getAccountName()} | Order: {attributes?.Data?.Id}");
                                                                    // Store-side orders go out in a single call. There
                                                                    // is no follow-up text message here.
                                                                    await RabbitContact(msgContent, account, JsonConvert.SerializeObject(Detail), attributes.Data?.Id ?? "", false);
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                            #endregion
                                        }
                                    }
                                    else
                                    {
                                        // This branch handles the account's own messages. Its logs
                                        // name the account as the sender and rcvr_id as the
                                        // receiver, and it uses the same seller lookup to fill
                                        // sender and chatId.
                                        var sellerInformation = await GetSellerInfo(rcvr_id);
                                        if (sellerInformation != null)
                                        {
                                            msgContent.d.sender = sellerInformation.aliasName;
                                            msgContent.d.chatId = sellerInformation.logoUrl;
                                        }
                                        // Step 13 covers the account-side dispatch. The ORDER
                                        // reply branch keeps this value when it fails.
                                        step = 13;

                                        #region "
                                        // Unlike the store side, any frame with an image is
                                        // forwarded here without checking typeB.
                                        if (msgContent.d.image != null)
                                        {
                                            string pathImage = msgContent.d.image.imagePath;

                                            step = 14;
                                            Log.Information($"From: {getAccountName()} | To: {rcvr_id} | Image Content: {pathImage}");

                                            // A pending entry in ListPsnRbt is matched when its
                                            // IdPesan equals the frame's createdDate. Only the
                                            // first match is used.
                                            ListRabbit pending = ListPsnRbt.FirstOrDefault(x => x.IdPesan == msgContent.d.createdDate);
                                            if (pending != null)
                                            {
                                                // The matched entry supplies IdAgent, IdPesan and
                                                // dariCRM. It is removed only after the awaited call
                                                // returns, so if the call throws, the entry stays in
                                                // ListPsnRbt.
                                                await RabbitAccount(msgContent, account, "", pending.IdAgent, pending.IdPesan, pending.dariCRM, "", false);
                                                ListPsnRbt.Remove(pending);
                                            }
                                            else
                                            {
                                                // Without a match, the fixed values "0", 0 and false
                                                // are passed in place of the pending entry's fields.
                                                await RabbitAccount(msgContent, account, "", "0", 0, false, "", false);
                                            }
                                        }
                                        else if (msgContent.d.reply != null)
                                        {
                                            // Each reply type below, except STICKER, performs the
                                            // same pending lookup and removal before or after
                                            // forwarding.
                                            if (!string.IsNullOrEmpty(typeB))
                                            {
                                                if (typeB == "TEXT")
                                                {
                                                    // Step 15. A TEXT reply reads
                                                    // msgContent.d.text.body, which throws when
                                                    // msgContent.d.text is null.
                                                    step = 15;
                                                    var pesan = msgContent.d.text.body;
                                                    Log.Information($"From: {getAccountName()} | To: {rcvr_id} | Reply From Text With Text: {pesan}");

                                                    ListRabbit pending = ListPsnRbt.FirstOrDefault(x => x.IdPesan == msgContent.d.createdDate);
                                                    if (pending != null)
                                                    {
                                                        await RabbitAccount(msgContent, account, "", pending.IdAgent, pending.IdPesan, pending.dariCRM, "", false);
                                                        ListPsnRbt.Remove(pending);
                                                    }
                                                    else
                                                    {
                                                        await RabbitAccount(msgContent, account, "", "0", 0, false, "", false);
                                                    }
                                                }
                                                else if (typeB == "IMAGE")
                                                {
                                                    // Step 16. The base64 value is logged in full, and
                                                    // the message is forwarded with the same pending
                                                    // handling as the text reply.
                                                    step = 16;
                                                    var pesan = msgContent.d.base64;
                                                    Log.Information($"From: {getAccountName()} | To: {rcvr_id} | Reply From Text With Image: {pesan}");

                                                    ListRabbit pending = ListPsnRbt.FirstOrDefault(x => x.IdPesan == msgContent.d.createdDate);
                                                    if (pending != null)
                                                    {
                                                        await RabbitAccount(msgContent, account, "", pending.IdAgent, pending.IdPesan, pending.dariCRM, "", false);
                                                        ListPsnRbt.Remove(pending);
                                                    }
                                                    else
                                                    {
                                                        await RabbitAccount(msgContent, account, "", "0", 0, false, "", false);
                                                    }
                                                }
                                                else if (typeB == "PRODUCT")
                                                {
                                                    // Step 17. Product cards on the account side can
                                                    // also carry body text, which is sent once as a
                                                    // separate message.
                                                    step = 17;
                                                    Dictionary<string, string> idProduk = new Dictionary<string, string>();

                                                    idProduk["0"] = msgContent?.d?.products?.Nol;
                                                    idProduk["1"] = msgContent?.d?.products?.Satu;
                                                    idProduk["2"] = msgContent?.d?.products?.Dua;
                                                    string[] value_idProduk = idProduk.Values.ToArray();

                                                    Produk produk_ = new Produk();

                                                    if (value_idProduk.Length > 0)
                                                    {
                                                        // The pending lookup is repeated on each pass. The
                                                        // first card removes the match, so with two cards
                                                        // and one pending entry the second card is sent with
                                                        // "0", 0 and false.
                                                        foreach (var vo in value_idProduk)
                                                        {
                                                            if (string.IsNullOrEmpty(vo)) return;
                                                            string[] refParts = vo.Split("||");
                                                            var external_id = refParts[0];
                                                            var external_merchant = refParts[1];

                                                            var product_Information = await GetProductInfo(external_id, external_merchant);
                                                            if (product_Information != null)
                                                            {
                                                                produk_ = new Produk()
                                                                {
                                                                    Id = external_id,
                                                                    Name = product_Information?.Data?.Name,
                                                                    Image = (product_Information?.Data?.Images.Length > 0) ? product_Information.Data.Images[0].Full : null,
                                                                    Url = product_Information?.Data?.Url,
                                                                    Price = Convert.ToString(product_Information?.Data?.Price?.Offered),
                                                                    Stock = product_Information?.Data?.Stock.ToString(),
                                                                    Notes = product_Information?.Data?.UniqueSellingPoint
                                                                };
                                                            }
                                                            else produk_ = new Produk();

                                                            Log.Information($"From: {getAccountName()} | To: {rcvr_id} | Product: {product_Information?.Data?.Name}");

                                                            // Matching is by createdDate, which is the same on
                                                            // every pass, so only the pending entry still
                                                            // present decides which values a card uses.
                                                            ListRabbit pending = ListPsnRbt.FirstOrDefault(x => x.IdPesan == msgContent.d.createdDate);
                                                            if (pending != null)
                                                            {
                                                                await RabbitAccount(msgContent, account, JsonConvert.SerializeObject(produk_), pending.IdAgent, pending.IdPesan, pending.dariCRM, $"{external_id}_{external_merchant}", false);

                                                                // A product message that also has text is sent again
                                                                // as a TEXT message, once. The text is then cleared
                                                                // and the type set back on the shared msgContent, so
                                                                // later cards still go out as products.
                                                                string bodyText = msgContent.d?.text?.body;
                                                                if (!string.IsNullOrEmpty(bodyText))
                                                                {
                                                                    msgContent.d.products = null;
                                                                    msgContent.d.type = "TEXT";
                                                                    await RabbitAccount(msgContent, account, "", pending.IdAgent, pending.IdPesan, pending.dariCRM, "", false);
                                                                    msgContent.d.text = null;
                                                                    msgContent.d.type = typeB;
                                                                }

                                                                // The entry is removed after both the card and any
                                                                // follow-up text have been sent.
                                                                ListPsnRbt.Remove(pending);
                                                            }
                                                            else
                                                            {
                                                                // The unmatched path repeats the same two-call
                                                                // pattern with the default values.
                                                                await RabbitAccount(msgContent, account, JsonConvert.SerializeObject(produk_), "0", 0, false, $"{external_id}_{external_merchant}", false);

                                                                string bodyText = msgContent.d?.text?.body;
                                                                if (!string.IsNullOrEmpty(bodyText))
                                                                {
                                                                    msgContent.d.products = null;
                                                                    msgContent.d.type = "TEXT";
                                                                    await RabbitAccount(msgContent, account, "", "0", 0, false, "", false);
                                                                    msgContent.d.text = null;
                                                                    msgContent.d.type = typeB;
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                                else if (typeB == "STICKER")
                                                {
                                                    // This branch performs no ListPsnRbt lookup. A
                                                    // sticker reply is always sent with "0", 0 and
                                                    // false, and any matching pending entry stays in the
                                                    // list.
                                                    step = 12;
                                                    var pesan = msgContent.d.stickerPath;
                                                    Log.Information($"From: {getAccountName()} | To: {rcvr_id} | StickerPath: {pesan}");

                                                    await RabbitAccount(msgContent, account, "", "0", 0, false, "", false);
                                                }
                                                else if (typeB == "ORDER")
                                                {
                                                    // The order summary below matches the store-side
                                                    // one. It differs in how it is forwarded: it uses
                                                    // the pending lookup and may send a follow-up text.
                                                    Dictionary<string, string> idOrder = new Dictionary<string, string>();

                                                    idOrder["0"] = msgContent?.d?.orders?.Nol?.orderId;
                                                    string[] value_idOrder = idOrder.Values.ToArray();

                                                    foreach (var vo in value_idOrder)
                                                    {
                                                        if (string.IsNullOrEmpty(vo)) return;

                                                        // The result is awaited before the pending lookup,
                                                        // so the pending entry is only consulted once an
                                                        // invoice with items is available.
                                                        var attributes = await GetInvoiceInfo(vo);

                                                        List<Dictionary<string, object>> ids = new List<Dictionary<string, object>>();
                                                        var totalQty = 0;
                                                        if (attributes != null)
                                                        {
                                                            foreach (Item2 row in attributes.Data.Items)
                                                            {
                                                                var Product = new Dictionary<string, object>();
                                                                Product.Add("Jumlah", row.Product.Quantity);
                                                                Product.Add("Nama", row.Product.Name);
                                                                Product.Add("harga", row.Product.Price ?? "");
                                                                Product.Add("img", row.Product.Image ?? "");
                                                                Product.Add("url", $"https://blibli.com/p/{row.Product.UrlName}/is--{row.Sku}");
                                                                ids.Add(Product);
                                                                totalQty += row.Product.Quantity;
                                                            }

                                                            // With no items, nothing is forwarded and the
                                                            // pending entry is not removed.
                                                            if (attributes.Data?.Items.Count > 0)
                                                            {

                                                                var photo_info = new Dictionary<string, object>();
                                                                photo_info.Add("Filename", attributes.Data.Items[0].Product.Image ?? "");
                                                                photo_info.Add("OriginalName", "");
                                                                photo_info.Add("FileSize", "");

                                                                var Detail = new Dictionary<string, object>();
                                                                Detail.Add("foto", JsonConvert.SerializeObject(photo_info));
                                                                Detail.Add("items", JsonConvert.SerializeObject(ids));
                                                                // The same title rule applies here, for example
                                                                // "Kaos & 2 +" for three items.
                                                                Detail.Add("nama_produk", $"{attributes.Data.Items[0].Product.Name}" +
                                                                $"{(attributes.Data?.Items.Count > 1 ? $" & {(attributes.Data?.Items.Count - 1)} +" : null)}");
                                                                Detail.Add("id_pesanan", attributes.Data?.Id);
                                                                Detail.Add("total_harga", attributes.Data?.Payment.TotalAmount ?? "");
                                                                // Every "-" is removed. A null discount stays null.
                                                                Detail.Add("diskon", attributes.Data?.Payment?.ShippingDiscount?.Replace("-", ""));
                                                                Detail.Add("pajak", attributes.Data?.Payment?.OriginalPlatformFee);
                                                                Detail.Add("ongkir", attributes.Data?.Payment?.OriginalTotalShippingCostAmount);
                                                                Detail.Add("jumlah_produk", totalQty);
                                                                Detail.Add("status_order", attributes.Data?.Status == "X" ? "canceled" : attributes.Data?.Status);
                                                                Detail.Add("mata_uang", "Rp ");
                                                                Detail.Add("url_invoice", $"https://www.blibli.com/member/order/retail/{attributes.Data?.Id}");

                                                                Log.Information($"From: {getAccountName()} | To: {rcvr_id} | Order (Invoice): {attributes?.Data?.Id}");

                                                                // The lookup runs after the summary is built, so it
                                                                // uses the current contents of ListPsnRbt at the
                                                                // moment of forwarding.
                                                                ListRabbit pending = ListPsnRbt.FirstOrDefault(x => x.IdPesan == msgContent.d.createdDate);
                                                                if (pending != null)
                                                                {
                                                                    // The invoice id is the key. This call passes one
                                                                    // argument fewer than the other RabbitAccount calls
                                                                    // in this method.
                                                                    await RabbitAccount(msgContent, account, JsonConvert.SerializeObject(Detail), pending.IdAgent, pending.IdPesan, pending.dariCRM, $"{attributes.Data?.Id}");

                                                                    string bodyText = msgContent.d?.text?.body;
                                                                    if (!string.IsNullOrEmpty(bodyText))
                                                                    {
                                                                        // msgContent.d.orders is cleared and the type
                                                                        // changed to TEXT before the body is sent. They are
                                                                        // not restored afterwards, which has no effect on
                                                                        // later work because the loop holds only one order.
                                                                        msgContent.d.orders = null;
                                                                        msgContent.d.type = "TEXT";
                                                                        await RabbitAccount(msgContent, account, "", pending.IdAgent, pending.IdPesan, pending.dariCRM, "", false);
                                                                    }

                                                                    // The pending entry is removed only on this matched
                                                                    // path, after both sends.
                                                                    ListPsnRbt.Remove(pending);
                                                                }
                                                                else
                                                                {
                                                                    // Without a match, the summary and any follow-up
                                                                    // text use the default values.
                                                                    await RabbitAccount(msgContent, account, JsonConvert.SerializeObject(Detail), "0", 0, false, $"{attributes.Data?.Id}");

                                                                    string bodyText = msgContent.d?.text?.body;
                                                                    if (!string.IsNullOrEmpty(bodyText))
                                                                    {
                                                                        msgContent.d.orders = null;
                                                                        msgContent.d.type = "TEXT";
                                                                        await RabbitAccount(msgContent, account, "", "0", 0, false, "", false);
                                                                    }
                                                                }

                                                            }

                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        else if (msgContent.d.text != null)
                                        {
                                            // Reached only when the frame has neither an image nor
                                            // a reply. This is the usual path for a plain text
                                            // message sent from the account.
                                            if (!string.IsNullOrEmpty(typeB))
                                            {
                                                if (typeB == "TEXT")
                                                {
                                                    // Step 18. The text branch forwards every frame but
                                                    // logs selectively, as shown below.
                                                    step = 18;
                                                    var pesan = msgContent.d.text.body;

                                                    // LastLogSend holds the createdDate of the last
                                                    // logged text. Two frames with the same createdDate
                                                    // produce one log line but two forwards.
                                                    if (LastLogSend != msgContent.d.createdDate)
                                                    {
                                                        Log.Information($"From: {getAccountName()} | To: {rcvr_id} | Text: {pesan}");
                                                        LastLogSend = msgContent.d.createdDate;
                                                    }

                                                    // A text reaching this point can still match a
                                                    // pending entry, which is then used once and
                                                    // removed.
                                                    ListRabbit pending = ListPsnRbt.FirstOrDefault(x => x.IdPesan == msgContent.d.createdDate);
                                                    if (pending != null)
                                                    {
                                                        await RabbitAccount(msgContent, account, "", pending.IdAgent, pending.IdPesan, pending.dariCRM, "", false);
                                                        ListPsnRbt.Remove(pending);
                                                    }
                                                    else
                                                    {
                                                        await RabbitAccount(msgContent, account, "", "0", 0, false, "", false);
                                                    }
                                                }
                                                else if (typeB == "PRODUCT")
                                                {
                                                    // Step 19. This follows the reply PRODUCT logic:
                                                    // cards in slot order, each one ending the method at
                                                    // the first empty slot.
                                                    step = 19;
                                                    Dictionary<string, string> idProduk = new Dictionary<string, string>();

                                                    idProduk["0"] = msgContent?.d?.products?.Nol;
                                                    idProduk["1"] = msgContent?.d?.products?.Satu;
                                                    idProduk["2"] = msgContent?.d?.products?.Dua;
                                                    string[] value_idProduk = idProduk.Values.ToArray();

                                                    Produk produk_ = new Produk();

                                                    if (value_idProduk.Length > 0)
                                                    {
                                                        // Each card is forwarded as its own RabbitAccount
                                                        // call, with the product key built from the
                                                        // reference.
                                                        foreach (var vo in value_idProduk)
                                                        {
                                                            if (string.IsNullOrEmpty(vo)) return;
                                                            string[] refParts = vo.Split("||");
                                                            var external_id = refParts[0];
                                                            var external_merchant = refParts[1];

                                                            var product_Information = await GetProductInfo(external_id, external_merchant);
                                                            if (product_Information != null)
                                                            {
                                                                produk_ = new Produk()
                                                                {
                                                                    Id = external_id,
                                                                    Name = product_Information?.Data?.Name,
                                                                    Image = (product_Information?.Data?.Images.Length > 0) ? product_Information.Data.Images[0].Full : null,
                                                                    Url = product_Information?.Data?.Url,
                                                                    Price = Convert.ToString(product_Information?.Data?.Price?.Offered),
                                                                    Stock = product_Information?.Data?.Stock.ToString(),
                                                                    Notes = product_Information?.Data?.UniqueSellingPoint
                                                                };
                                                            }
                                                            else produk_ = new Produk();

                                                            Log.Information($"From: {getAccountName()} | To: {rcvr_id} | Product: {product_Information?.Data?.Name}");

                                                            // Only the first card can match a pending entry,
                                                            // unless ListPsnRbt holds several entries with the
                                                            // same createdDate.
                                                            ListRabbit pending = ListPsnRbt.FirstOrDefault(x => x.IdPesan == msgContent.d.createdDate);
                                                            if (pending != null)
                                                            {
                                                                await RabbitAccount(msgContent, account, JsonConvert.SerializeObject(produk_), pending.IdAgent, pending.IdPesan, pending.dariCRM, $"{external_id}_{external_merchant}", false);

                                                                // Body text is sent once, as a follow-up TEXT message
                                                                // after the card; later cards keep their type.
                                                                string bodyText = msgContent.d?.text?.body;
                                                                if (!string.IsNullOrEmpty(bodyText))
                                                                {
                                                                    msgContent.d.products = null;
                                                                    msgContent.d.type = "TEXT";
                                                                    await RabbitAccount(msgContent, account, "", pending.IdAgent, pending.IdPesan, pending.dariCRM, "", false);
                                                                    msgContent.d.text = null;
                                                                    msgContent.d.type = typeB;
                                                                }

                                                                // The matched entry is removed after the card and
                                                                // any follow-up text have been forwarded.
                                                                ListPsnRbt.Remove(pending);
                                                            }
                                                            else
                                                            {
                                                                // This unmatched path sends the same card and
                                                                // body-text follow-up with the default values.
                                                                await RabbitAccount(msgContent, account, JsonConvert.SerializeObject(produk_), "0", 0, false, $"{external_id}_{external_merchant}", false);

                                                                string bodyText = msgContent.d?.text?.body;
                                                                if (!string.IsNullOrEmpty(bodyText))
                                                                {
                                                                    msgContent.d.products = null;
                                                                    msgContent.d.type = "TEXT";
                                                                    await RabbitAccount(msgContent, account, "", "0", 0, false, "", false);
                                                                    msgContent.d.text = null;
                                                                    msgContent.d.type = typeB;
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                                else if (typeB == "STICKER")
                                                {
                                                    // Step 20. Unlike the reply sticker branch, this one
                                                    // does consult ListPsnRbt.
                                                    step = 20;
                                                    var pesan = msgContent.d.stickerPath;
                                                    Log.Information($"From: {getAccountName()} | To: {rcvr_id} | StickerPath: {pesan}");

                                                    // The pending match for a sticker uses the same
                                                    // createdDate rule as the other branches.
                                                    ListRabbit pending = ListPsnRbt.FirstOrDefault(x => x.IdPesan == msgContent.d.createdDate);
                                                    if (pending != null)
                                                    {
                                                        await RabbitAccount(msgContent, account, "", pending.IdAgent, pending.IdPesan, pending.dariCRM, "", false);
                                                        ListPsnRbt.Remove(pending);
                                                    }
                                                    else
                                                    {
                                                        await RabbitAccount(msgContent, account, "", "0", 0, false, "", false);
                                                    }
                                                }
                                                else if (typeB == "ORDER")
                                                {
                                                    // This is the text-branch counterpart of the reply
                                                    // ORDER handling, with the same one-order limit.
                                                    Dictionary<string, string> idOrder = new Dictionary<string, string>();

                                                    idOrder["0"] = msgContent?.d?.orders?.Nol?.orderId;
                                                    string[] value_idOrder = idOrder.Values.ToArray();

                                                    foreach (var vo in value_idOrder)
                                                    {
                                                        if (string.IsNullOrEmpty(vo)) return;

                                                        // A null invoice result forwards nothing, and any
                                                        // pending entry for this createdDate is left in
                                                        // place.
                                                        var attributes = await GetInvoiceInfo(vo);

                                                        List<Dictionary<string, object>> ids = new List<Dictionary<string, object>>();
                                                        var totalQty = 0;
                                                        if (attributes != null)
                                                        {

                                                            // Quantities are added to totalQty while the item
                                                            // list is built. Both are then written into the
                                                            // summary.
                                                            foreach (Item2 row in attributes.Data.Items)
                                                            {
                                                                var Product = new Dictionary<string, object>();
                                                                Product.Add("Jumlah", row.Product.Quantity);
                                                                Product.Add("Nama", row.Product.Name);
                                                                Product.Add("harga", row.Product.Price ?? "");
                                                                Product.Add("img", row.Product.Image ?? "");
                                                                Product.Add("url", $"https://blibli.com/p/{row.Product.UrlName}/is--{row.Sku}");
                                                                ids.Add(Product);
                                                                totalQty += row.Product.Quantity;
                                                            }

                                                            // The summary is built only when the invoice has at
                                                            // least one item.
                                                            if (attributes.Data?.Items.Count > 0)
                                                            {

                                                                var photo_info = new Dictionary<string, object>();
                                                                photo_info.Add("Filename", attributes.Data.Items[0].Product.Image ?? "");
                                                                photo_info.Add("OriginalName", "");
                                                                photo_info.Add("FileSize", "");

                                                                var Detail = new Dictionary<string, object>();
                                                                Detail.Add("foto", JsonConvert.SerializeObject(photo_info));
                                                                Detail.Add("items", JsonConvert.SerializeObject(ids));
                                                                // The title again names the first item and counts
                                                                // the others.
                                                                Detail.Add("nama_produk", $"{attributes.Data.Items[0].Product.Name}" +
                                                                $"{(attributes.Data?.Items.Count > 1 ? $" & {(attributes.Data?.Items.Count - 1)} +" : null)}");
                                                                Detail.Add("id_pesanan", attributes.Data?.Id);
                                                                Detail.Add("total_harga", attributes.Data?.Payment.TotalAmount ?? "");
                                                                // Every "-" is removed. A null discount stays null.
                                                                Detail.Add("diskon", attributes.Data?.Payment?.ShippingDiscount?.Replace("-", ""));
                                                                Detail.Add("pajak", attributes.Data?.Payment?.OriginalPlatformFee);
                                                                Detail.Add("ongkir", attributes.Data?.Payment?.OriginalTotalShippingCostAmount);
                                                                Detail.Add("jumlah_produk", totalQty);
                                                                Detail.Add("status_order", attributes.Data?.Status == "X" ? "canceled" : attributes.Data?.Status);
                                                                Detail.Add("mata_uang", "Rp ");
                                                                Detail.Add("url_invoice", $"https://www.blibli.com/member/order/retail/{attributes.Data?.Id}");

                                                                // The log line marks this as an invoice. The lookup
                                                                // for a pending entry follows it.
                                                                Log.Information($"From: {getAccountName()} | To: {rcvr_id} | Order (Invoice): {attributes?.Data?.Id}");
                                                                ListRabbit pending = ListPsnRbt.FirstOrDefault(x => x.IdPesan == msgContent.d.createdDate);
                                                                if (pending != null)
                                                                {
                                                                    // The order id is sent as the key. A non-empty body
                                                                    // then follows as a TEXT message, using the same
                                                                    // pending values.
                                                                    await RabbitAccount(msgContent, account, JsonConvert.SerializeObject(Detail), pending.IdAgent, pending.IdPesan, pending.dariCRM, $"{attributes.Data?.Id}");

                                                                    string bodyText = msgContent.d?.text?.body;
                                                                    if (!string.IsNullOrEmpty(bodyText))
                                                                    {
                                                                        // msgContent.d.orders and the type stay changed
                                                                        // after the follow-up, because the loop does not run
                                                                        // again.
                                                                        msgContent.d.orders = null;
                                                                        msgContent.d.type = "TEXT";
                                                                        await RabbitAccount(msgContent, account, "", pending.IdAgent, pending.IdPesan, pending.dariCRM, "", false);
                                                                    }

                                                                    ListPsnRbt.Remove(pending);
                                                                }
                                                                else
                                                                {
                                                                    // Without a match, the defaults are used for both
                                                                    // the summary and the follow-up text.
                                                                    await RabbitAccount(msgContent, account, JsonConvert.SerializeObject(Detail), "0", 0, false, $"{attributes.Data?.Id}");

                                                                    string bodyText = msgContent.d?.text?.body;
                                                                    if (!string.IsNullOrEmpty(bodyText))
                                                                    {
                                                                        msgContent.d.orders = null;
                                                                        msgContent.d.type = "TEXT";
                                                                        await RabbitAccount(msgContent, account, "", "0", 0, false, "", false);
                                                                    }
                                                                }

                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        #endregion
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches every exception not handled by the inner catches and logs the last step
                // with the exception message. The method then returns normally, so the caller
                // never sees the failure.
                Log.Error($"PesanMasuk Step {step} Message: {ex.Message}");
            }
        }
    }
}
