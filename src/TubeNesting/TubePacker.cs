/*
 * Packs required lengths into stock bars. Each piece costs its length plus one kerf, counted in
 * whole 0.1 steps. The longest remaining piece opens a bar, and a bitset subset-sum over the other
 * pieces fills that bar as fully as it can. Pieces too long for any bar go to Oversize and are
 * never packed. Finished bars are then merged into patterns by their list of lengths, and the most
 * repeated pattern comes first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Acute.Cmd.TubeNesting {
    public static class TubePacker {
        // 计算按 0.1 毫米为单位, 避免小数累积出现误差。
        const double kUnit = 0.1;

        /// <summary>
        /// Rounds to the nearest 0.1 step, so 1998.04 becomes 19980 and 1998.06 becomes 19981.
        /// </summary>
        static long U(double v) { return (long)System.Math.Round(v / kUnit); }

        public static TubeResult Pack(List<TubePiece> input, double usable, double kerf) {
            var res = new TubeResult();
            if (kerf < 0) kerf = 0;
            long K = U(kerf);
            // 尾数, 最后一块不用扣。
            long cap = (long)System.Math.Floor(usable / kUnit + 1e-6) + K;

            // cap holds one kerf more than the usable length, so n pieces fit when their lengths
            // plus (n−1) kerfs reach at most the usable length. Example with usable 6000 and kerf
            // 3: cap is 60030, and three 1998 pieces weigh 3 × 20010 = 60030, which just fits
            // (5994 + 6 = 6000).
            System.Func<double, long> W = len => U(len) + K;

            // 筛出放不进单根料的零件。
            var items = new List<TubePiece>();
            foreach (var p in input) {
                // Oversize pieces are left out of the piece count, the total and the lower bound
                // below.
                if (W(p.Len) > cap) res.Oversize.Add(p);
                else items.Add(p);
            }
            // 由大到小打包效果最好。
            items = items.OrderByDescending(p => p.Len).ToList();
            res.PieceCount = items.Count;
            res.PieceTotal = items.Sum(p => p.Len);
            // 理论最少根数, 用来评估优化程度。
            res.LowerBound = items.Count == 0 ? 0 : (int)System.Math.Ceiling(items.Sum(p => W(p.Len)) / (double)cap - 1e-9);

            while (items.Count > 0) {
                // 单次取最长的一段，然后用剩余空间填充。
                var first = items[0];

                items.RemoveAt(0);

                // Every weight in items is at most cap, so rem is never negative; it is the weight
                // still free in this bar.
                int rem = (int)(cap - W(first.Len));

                // 把剩下的零件按长度重新分组数量。
                var groups = new List<(double len, int mult, int width)>();

                foreach (var g in items.GroupBy(p => p.Len)) {

                    int per = (int)W(g.Key);

                    if (per > rem) continue; // 剩余空间连一件也装不下

                    // More copies than rem / per could never fit together, so the count is capped
                    // there.
                    int have = System.Math.Min(g.Count(), rem / System.Math.Max(1, per));

                    // 拆成 1、2、4… 份, 把多重背包化成 0/1 背包。

                    int pw = 1;
                    // Power-of-two splitting: five copies become parts of 1, 2 and 2, which can
                    // still add up to any count from 0 to 5.
                    while (have > 0) {
                        int mult = System.Math.Min(pw, have);
                        groups.Add((g.Key, mult, per * mult));

                        have -= mult;
                        pw <<= 1;
                    }
                }

                // 用位集合做背包, 第 i 位表示能凑出长度 i。

                int words = rem / 64 + 1;
                ulong[] dp = new ulong[words];

                dp[0] = 1UL;
                var cols = new List<ulong[]>(groups.Count);

                foreach (var gr in groups) {
                    ulong[] sh = ShiftLeft(dp, gr.width, rem);

                    // 记录本组新增的可达长度
                    var delta = new ulong[words];

                    for (int w = 0; w < words; w++) {
                        // delta keeps only the sums this group reached for the first time, which
                        // the backtracking below relies on.
                        delta[w] = sh[w] & ~dp[w];

                        dp[w] |= delta[w];
                    }
                    cols.Add(delta);
                }

                // 找出能凑到的最大长度
                int best = rem;
                while (best > 0 && (dp[best / 64] & (1UL << (best & 63))) == 0) best--;

                // 从最大长度回溯一遍得出组合.
                var bar = new TubeBar();
                bar.Pieces.Add(first);

                int gi = groups.Count;

                int remaining = best;

                // The latest group before gi whose delta holds remaining was added on top of a sum that
                // earlier groups alone could reach. Subtracting its width and limiting the next
                // search to groups before it rebuilds one valid choice.
                while (remaining > 0) {
                    int found = -1, ci;

                    for (ci = gi - 1; ci >= 0; ci--)

                        if ((cols[ci][remaining / 64] & (1UL << (remaining & 63))) != 0) { found = ci; break; }

                    if (found < 0) break; // 最佳点已经不能溯到
                    var gr = groups[found];
                    for (int k = 0; k < gr.mult; k++) {
                        // Groups are keyed by exact length, so a matching piece is still in items;
                        // removing it keeps the rest sorted longest first.
                        int idx = items.FindIndex(p => p.Len == gr.len);

                        bar.Pieces.Add(items[idx]);
                        items.RemoveAt(idx);
                    }
                    remaining -= gr.width;
                    gi = found;
                }

                // 条内零件由长到短排列。
                bar.Pieces = bar.Pieces.OrderByDescending(p => p.Len).ToList();
                bar.Used = bar.Pieces.Sum(p => p.Len) + kerf * (bar.Pieces.Count - 1);
                // Remnant is rounded to two decimals and is never below zero.
                bar.Remnant = System.Math.Max(0, System.Math.Round(usable - bar.Used, 2));
                // The key holds lengths to one decimal and no names, so bars with the same lengths
                // share a pattern, and that pattern shows the first such bar.
                bar.Key = string.Join("+", bar.Pieces.Select(p => p.Len.ToString("0.#", CultureInfo.InvariantCulture)));
                res.Bars.Add(bar);
            }

            // Ties in count go to the pattern with the smaller remnant.
            res.Patterns = res.Bars.GroupBy(b => b.Key)
                .Select(g => new TubePattern { Bar = g.First(), Count = g.Count() })
                .OrderByDescending(p => p.Count).ThenBy(p => p.Bar.Remnant).ToList();
            return res;
        }

        // 大位集合左移 w 位(w 位以下补 0, 超出 maxBit 的位丢弃)。
        static ulong[] ShiftLeft(ulong[] a, int w, int maxBit) {
            int words = a.Length;
            // Example: w = 70 moves the bits one whole word plus 6 bits, and each word takes its
            // low bits from the top of the word below.
            int qw = w >> 6, bs = w & 63;
            var r = new ulong[words];
            for (int i = words - 1; i >= qw; i--) {
                ulong v = a[i - qw] << bs;
                if (bs != 0 && i - qw - 1 >= 0) v |= a[i - qw - 1] >> (64 - bs);
                r[i] = v;
            }
            int topBits = maxBit & 63; // 最高一个字里用到的最高位
            // When maxBit is bit 63 of the top word there is nothing to clear, and 1UL << 64 would
            // wrap to 1 in C#, so the mask is skipped.
            if (topBits != 63) r[words - 1] &= (1UL << (topBits + 1)) - 1;
            return r;
        }
    }
}
