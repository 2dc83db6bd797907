/*
 * Builds WebCredentials for a terminal from a seed, which defaults to the current UTC tick count.
 * Value1 is the seed XORed with a fixed constant. Value2 folds Ps into the seed and adds the
 * result to each non-zero Dps entry.
 */
using System;
using System.Linq;

using WebApiCommon;
using WebApiCommon.License;

namespace DataStructure.Net
{
    /// <summary>
    /// WebAPI での端末認証のための情報を作成するクラスです。
    /// </summary>
    public class SecureTerminal
    {
        public long Terminal { get; set; }

        public long[] Ps { get; set; }

        public long[] Dps { get; set; }

        public TerminalId GetTerminalId()
        {
            return TerminalId.Get(Terminal);
        }

        public WebCredentials GetCredentials(long ticks = 0)
        {
            var seed = ticks == 0 ? DateTime.UtcNow.Ticks : ticks;
            return new WebCredentials
            {
                Terminal = this.Terminal,
                Value1 = GetValue1(seed),
                Value2 = GetValue2(seed, Ps, Dps)
            };
        }

        public static long GetValue1(long seed)
        {
            return seed ^ 2817045651140218949L;
        }

        public static long[] GetValue2(long seed, long[] pass, long[] dps)
        {
            if ((pass == null || pass.Length == 0) || IsEmptyDps(dps))
            {
                // パスがない
                return null;
            }

            // Computes variation = variation * 11 + p for each pass value, then multiplies by 13.
            // For example, seed 1 and pass [2, 3] give 13, then 146, then 1898.
            var variation = seed;

            foreach (var p in pass)
            {
                variation *= 11;
                variation += p;
            }
            variation *= 13;

            var values = new long[dps.Length];
            for (var i = 0; i < dps.Length; i++)
            {
                var dp = dps[i];

                // Zero entries stay 0, and a computed 0 becomes 1, so 0 marks only skipped slots.
                // For example, dps [0, 5] with variation 1898 gives [0, 1903].
                if (dp == 0)
                {
                    continue;
                }
                values[i] = variation + dp;
                if (values[i] == 0)
                {
                    // 0 は指定を表現しないため値を変えます
                    values[i] = 1;
                }
            }

            return values;
        }

        public static bool IsEmptyDps(long[] dps)
        {
            return dps == null || dps.Length == 0 || dps.All(p => p == 0);
        }
    }
}
