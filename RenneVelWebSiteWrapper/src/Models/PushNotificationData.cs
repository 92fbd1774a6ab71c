/*
 * Holds one push notification's payload as a string-keyed dictionary, tagged with the message id
 * given at construction. Typed getters return 0 or null for absent keys, and the outbid properties
 * compare the Type entry with two short type codes.
 */
using System.Collections.Generic;

namespace RenneVel.Web.Site.Wrapper.Models
{
    public class PushNotificationData : Dictionary<string, object>
    {
        public const string CurrencyKey = "Currency";
        public const string LotDescriptionKey = "LotDescription";
        public const string LotIdKey = "LotID";
        public const string MessageKey = "Message";
        public const string NextAcceptedBidKey = "NextAcceptedBid";
        public const string SaleIdKey = "SaleID";
        public const string TitleKey = "Title";
        public const string TypeKey = "Type";
        public const string YourBidKey = "YourBid";

        private const string OutbidType = "OB";
        private const string OutbidByCombinationType = "OC";

        public PushNotificationData(string messageId)
        {
            MessageId = messageId;
        }

        /// <summary>
        /// Outbid also covers the combination code, so IsOutbidByCombination implies IsOutbid
        /// whenever a LotID entry is present.
        /// </summary>
        public bool IsOutbid => IsOutbidNotification();

        public bool IsOutbidByCombination
        {
            get
            {
                return TryGetValue(TypeKey, out var type) && OutbidByCombinationType == (string)type;
            }
        }

        public string MessageId { get; }

        /// <summary>
        /// Absent keys give 0; a present value is unboxed directly as int, so it has to have been
        /// stored as an int.
        /// </summary>
        public int GetInt(string key)
        {
            if (TryGetValue(key, out var value))
            {
                return (int)value;
            }

            return 0;
        }

        public string GetString(string key)
        {
            if (TryGetValue(key, out var value))
            {
                return (string) value;
            }

            return null;
        }

        /// <summary>
        /// Needs both a LotID entry and a Type of either outbid code, whereas IsOutbidByCombination
        /// looks only at Type.
        /// </summary>
        private bool IsOutbidNotification()
        {
            if (!ContainsKey(LotIdKey))
            {
                return false;
            }

            if (!TryGetValue(TypeKey, out var type))
            {
                return false;
            }

            var typeValue = (string) type;

            return typeValue == OutbidType || typeValue == OutbidByCombinationType;
        }
    }
}
