/*
 * Holds the shapes Newtonsoft.Json fills from the chat host's HTTP lookups of the session's user,
 * a store, a product and an order. A refused or failed lookup gives null instead of a shape, so
 * callers must check for it before reading any field.
 */
using BlibliData;

namespace GalbeNex.Models
{
    /// <summary>
    /// The chat host's answers to the agent's lookups.
    /// </summary>
    public class ChatBlibli
    {
        public class UserInfo
        {
            /// <summary>
            /// GetAccountInfo keeps this as id_user, which builds the socket paths of the user's
            /// session list and store rooms.
            /// </summary>
            public string id { get; set; }
            public string name { get; set; }
        }

        public class SellerInfo
        {
            public string aliasName { get; set; }
            public string logoUrl { get; set; }
        }

        public class ProductInfo
        {
            /// <summary>
            /// The answer nests the product under Data, which stays null if the answer lacks that
            /// key.
            /// </summary>
            public ProductData Data { get; set; }
        }

        public class ProductData
        {
            public string Name { get; set; }
            public ProductImage[] Images { get; set; }
            public string Url { get; set; }
            public ProductPrice Price { get; set; }
            public int Stock { get; set; }
            public string UniqueSellingPoint { get; set; }
        }

        public class ProductImage
        {
            public string Full { get; set; }
        }

        public class ProductPrice
        {
            /// <summary>
            /// Nullable, so a price missing from the answer stays null rather than reading as zero.
            /// </summary>
            public decimal? Offered { get; set; }
        }

        public class InvoiceInfo
        {
            public InvoiceData Data { get; set; }
        }

        public class InvoiceData
        {
            public string Id { get; set; }
            public string Status { get; set; }
            /// <summary>
            /// Order lines use Item2 from BlibliData, which is why that namespace is imported.
            /// </summary>
            public List<Item2> Items { get; set; }
            public InvoicePayment Payment { get; set; }
        }

        public class InvoicePayment
        {
            public string TotalAmount { get; set; }
            public string ShippingDiscount { get; set; }
            public string OriginalPlatformFee { get; set; }
            public string OriginalTotalShippingCostAmount { get; set; }
        }
    }
}
