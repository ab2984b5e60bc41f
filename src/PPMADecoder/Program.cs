/*
 * Decodes an adaptive arithmetic-coded byte stream. DecodeMemoryStream keeps a 32-bit interval
 * (low, high) and a 32-bit window (value) that ByteStreamReader feeds one bit at a time. For each
 * symbol it tries the contexts of the last three, two, one and zero bytes, escaping down whenever
 * the coded point falls in a context's extra slot. After each byte it raises that byte's count in
 * every order it tried. Context holds all counts in one shared dictionary, so the decoder's model
 * grows symbol by symbol.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PPMADecoder
{
    /// <summary>
    /// PPMA: an order-3 context model of counts, with escapes down to order 0 and then a flat
    /// choice among 257 symbols, driving a 32-bit arithmetic decoder.
    /// </summary>
    internal class Program
    {
        private const int MaxOrder = 3;
        private const int EndOfSection = 256;
        /// <summary>
        /// Half and Quarter are the midpoint and quarter point of the 2^32 interval, used when
        /// renormalizing.
        /// </summary>
        private const long Half = 1L << 31;
        private const long Quarter = 1L << 30;

        /// <summary>
        /// Decodes one PPMA section from the current position of encoded into decoded. encoded is
        /// left where the reading stopped, inside the 255 padding that ends the section.
        /// </summary>
        public static void DecodeMemoryStream(MemoryStream encoded, MemoryStream decoded)
        {
            var contexts = new Dictionary<long, int[]>();
            var history = new List<byte>();
            long low = 0, high = uint.MaxValue, value = 0;

            using (var reader = new ByteStreamReader(encoded))
            {
                // Maps value back to a cumulative count in [0, total); e.g. low 0, high 2^32-1,
                // value 2^31, total 4 gives (2^33+3)/2^32 = 2.
                long Target(long total) => ((value - low + 1) * total - 1) / (high - low + 1);

                void Narrow(long from, long to, long total)
                {
                    long range = high - low + 1;
                    high = low + range * to / total - 1;
                    low += range * from / total;
                    // Shifts out settled bits: both ends in one half, or straddling the middle
                    // within the centre quarters, doubles the interval and pulls in a new bit.
                    while (true)
                    {
                        if (high < Half) { }
                        else if (low >= Half) { low -= Half; high -= Half; value -= Half; }
                        else if (low >= Quarter && high < 3 * Quarter) { low -= Quarter; high -= Quarter; value -= Quarter; }
                        else break;
                        low = 2 * low;
                        high = 2 * high + 1;
                        value = 2 * value + reader.Read();
                    }
                }

                // The window must hold 32 bits before the first Target call.
                for (int i = 0; i < 32; i++)
                    value = 2 * value + reader.Read();

                while (true)
                {
                    int symbol = -1;
                    for (int order = Math.Min(MaxOrder, history.Count); order >= 0; order--)
                    {
                        int[] counts = Context(contexts, history, order);
                        int total = counts.Sum();
                        // An unseen context narrows nothing, so it costs no bits.
                        if (total == 0)
                            continue;

                        // Slot total of total+1 is the escape to the next lower order.
                        long target = Target(total + 1);
                        if (target >= total)
                        {
                            Narrow(total, total + 1, total + 1);
                            continue;
                        }

                        int below = 0;
                        symbol = 0;
                        // Walks cumulative counts; e.g. counts 2,0,3 and target 3 stop at symbol 2
                        // with slice [2, 5).
                        while (below + counts[symbol] <= target)
                            below += counts[symbol++];
                        Narrow(below, below + counts[symbol], total + 1);
                        break;
                    }

                    // Every order escaped or was empty: the symbol is chosen uniformly from 257
                    // values, where 256 ends the section.
                    if (symbol == -1)
                    {
                        symbol = (int)Target(EndOfSection + 1);
                        Narrow(symbol, symbol + 1, EndOfSection + 1);
                    }
                    if (symbol == EndOfSection)
                        return;

                    decoded.WriteByte((byte)symbol);
                    // Uses the history from before this byte, matching the contexts just tried.
                    for (int order = Math.Min(MaxOrder, history.Count); order >= 0; order--)
                        Context(contexts, history, order)[symbol]++;
                    history.Add((byte)symbol);
                }
            }
        }

        /// <summary>
        /// The counts of the context made of the last order bytes decoded.
        /// </summary>
        private static int[] Context(Dictionary<long, int[]> contexts, List<byte> history, int order)
        {
            // Starting from order keeps keys of different orders apart, e.g. order 0 is key 0 and
            // order 1 after byte 5 is 261.
            long key = order;
            for (int i = history.Count - order; i < history.Count; i++)
                key = key * 256 + history[i];

            // The array stays in the dictionary, so increments through the returned reference
            // persist.
            if (!contexts.TryGetValue(key, out int[] counts))
                contexts[key] = counts = new int[256];
            return counts;
        }
    }
}
