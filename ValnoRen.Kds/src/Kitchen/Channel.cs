using System;
using System.Collections.Generic;
using System.Linq;

namespace ValnoRen.Kitchen
{
    // Order-channel badge. Pure presentation — never a branch in the
    // state / wire / print / audit path; one table + class enum.
    // WireOf turns the class into its lower-case wire value.
    public enum KdsOrderChannelClass
    {
        Pos,
        Kiosk,
        Table,
        Phone,
        Aggregator,
        Quick,
        Qr,
        Web,
    }

    /// <summary>
    /// Label is null for POS; otherwise it is "class:", "source:" or "via:" followed by a
    /// lower-case value.
    /// </summary>
    public sealed record KdsOrderChannel(KdsOrderChannelClass Class, bool Foreign, string? Label)
    {
        /// <summary>
        /// These sets are matched against trimmed, lower-cased input, so lookups ignore case and
        /// surrounding spaces.
        /// </summary>
        private static readonly HashSet<string> PhoneSources = new HashSet<string> { "phone", "telephony", "call" };
        private static readonly HashSet<string> AggregatorVia = new HashSet<string> { "glovo", "wolt", "marketplace" };

        private static string Norm(string? v) => v?.Trim().ToLowerInvariant() ?? "";

        /// <summary>WIRE of the class: the lower-case enum name.</summary>
        public static string WireOf(KdsOrderChannelClass c) => c.ToString().ToLowerInvariant();

        /// Precedence: phone source -> POS (evotor) -> any other source (aggregator) ->
        /// kiosk -> aggregator via/marketplace channel -> embed (web) -> client
        /// (dine-in = table, otherwise quick) -> POS.
        public static KdsOrderChannel Of(string? source, string? createdVia, string? channel, string? orderType)
        {
            var s = Norm(source);
            var via = Norm(createdVia);
            var ch = Norm(channel);

            KdsOrderChannelClass cls;
            string? origin;
            // Branch order is the precedence: phone and evotor must come before the any-source
            // branch, and any non-empty source outranks createdVia and channel.
            if (PhoneSources.Contains(s))
            {
                cls = KdsOrderChannelClass.Phone;
                origin = "class:" + WireOf(KdsOrderChannelClass.Phone);
            }
            else if (s == "evotor")
            {
                cls = KdsOrderChannelClass.Pos;
                origin = null;
            }
            else if (s.Length > 0)
            {
                cls = KdsOrderChannelClass.Aggregator;
                origin = "source:" + s;
            }
            else if (via == "kiosk")
            {
                cls = KdsOrderChannelClass.Kiosk;
                origin = "class:" + WireOf(KdsOrderChannelClass.Kiosk);
            }
            else if (AggregatorVia.Contains(via) || ch == "marketplace")
            {
                cls = KdsOrderChannelClass.Aggregator;
                // A marketplace channel with empty createdVia takes its label from the channel,
                // e.g. "via:marketplace".
                origin = "via:" + (via.Length > 0 ? via : ch);
            }
            else if (ch == "embed")
            {
                cls = KdsOrderChannelClass.Web;
                origin = "class:" + WireOf(KdsOrderChannelClass.Web);
            }
            else if (via == "client")
            {
                // Only an order type of "dine-in" after trimming and lower-casing gives Table.
                cls = Norm(orderType) == "dine-in" ? KdsOrderChannelClass.Table : KdsOrderChannelClass.Quick;
                origin = "class:" + WireOf(cls);
            }
            else
            {
                // plain POS ticket: no label
                cls = KdsOrderChannelClass.Pos;
                origin = null;
            }

            // Kiosk, Table, Web and POS are not foreign, so ChipVisible hides them unless the
            // scope is All.
            var foreign = cls == KdsOrderChannelClass.Phone || cls == KdsOrderChannelClass.Aggregator || cls == KdsOrderChannelClass.Quick;
            return new KdsOrderChannel(cls, foreign, origin);
        }

        public static KdsOrderChannel Of(Ticket t) =>
            Of(t.Source, t.CreatedVia, t.Channel, t.OrderType);

        /// <summary>showSource on && class not POS && (scope all || foreign).</summary>
        public bool ChipVisible(ValnoRen.Data.KdsSourceScope scope, bool showSource)
            => showSource && Class != KdsOrderChannelClass.Pos
               && (scope == ValnoRen.Data.KdsSourceScope.All || Foreign);
    }
}
