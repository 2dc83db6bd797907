/*
 * Keeps running counters and per-month tallies and reconciles them with the current local year and
 * month. Adjust resets Cm when Cd falls outside the current month, then raises Cm to at least the
 * tally stored in Cy for that month. CtiCountUp calls Adjust before incrementing Ct, Cm, the
 * per-type count in Cc and the month tally in Cy, so Cm and the current Cy entry move together.
 * SetCtiDeviceCount copies the largest Cc entry into a ClientInfoSimple for encoding.
 */
using CommonData;
using System;
using System.Collections.Generic;
using System.Linq;

namespace WebApiCommon.VerInfo
{
    public class SData
    {
        #region Fields

        public static readonly DateTime InitDate = new DateTime(2000, 1, 1);

        #endregion

        #region プロパティ

        public int Rc { get; set; }

        public TimeSpan Rt { get; set; }

        public int Vs { get; set; }

        public int Vf { get; set; }

        public int Vfc { get; set; }

        public int Oc { get; set; }

        public int Ct { get; set; }

        public int Cm { get; set; }

        public DateTime Cd { get; set; }

        public Dictionary<int, int> Cc { get; set; }

        public Dictionary<int, int> Cy { get; set; }

        public int Dt { get; set; }

        public int Dr { get; set; }
        public bool? Dsh { get; set; }

        #endregion

        /// <summary>
        /// Cd starts at InitDate, which is not the current month, so the first Adjust resets Cm. Dt
        /// and Dr start at -1, and Dsh starts unset.
        /// </summary>
        public SData()
        {
            Cd = InitDate;
            Dt = -1;
            Dr = -1;
            Dsh = null;
        }

        /// <summary>
        /// 累計データから現在使用可能なものに変換する。
        /// 不正なデータが混在しているものがあるので、テーブルごとにデータを確認するのだが、
        /// それを出来るだけ減らそうと考えた。
        /// </summary>
        /// <returns></returns>
        public DateTime Adjust()
        {
            // 現在稼働年月・残数の求め方は、稼働年月が現在を指しているとして、そのデータの値を使用する。
            // 稼働年月が現在年月と異なる場合は、不正なデータなので、稼働年月を現在年月として、残数を０にする。
            // 稼働年月が未来日付と異なる場合、正常化した残数を越えている場合は、残数を正常化する。

            DateTime cd = Cd; // 稼働日付
            // Uses local time through DateTime.Now, so month boundaries follow the machine's time
            // zone.
            DateTime now = DateTime.Now; // 現在日付

            // 現在以外の場合は初期化する。
            if (cd.Year != now.Year || cd.Month != now.Month)
            {
                Cm = 0; // 現在稼働年月・残数
            }

            // 現在年月
            int yearMonth = now.Year * 100 + now.Month;
            // 残数：年月データ
            var dic = Cy;
            if (dic == null)
            {
                Cy = dic = new Dictionary<int, int>();
            }
            // 正確な残数と現在残数との大きい方を現在残数とし、正常化する。
            dic.TryGetValue(yearMonth, out int value);
            // Month keys are year * 100 + month, so they sort in calendar order. If Cm is 2 but Cy
            // holds 5 for this month, Cm becomes 5. A result of 0 is not written back, so Adjust
            // adds no empty entries.
            value = Math.Max(value, Cm);
            Cm = value;
            // 正確な残数は現在年月のデータになる。
            if (value > 0) dic[yearMonth] = value;

            // Returns the same reading it compared against, so CtiCountUp stamps Cd and chooses
            // the month key from one clock reading.
            return now;
        }

        public void OutputCountUp()
        {
            Oc++;
        }

        /// <summary>
        /// Compares Cm as stored. Only Adjust brings Cm to the current month, so a value left from
        /// an earlier month still counts until Adjust or CtiCountUp runs.
        /// </summary>
        public bool CtiCheck(int ctiPopupCount)
        {
            return Cm < ctiPopupCount;
        }

        /// <summary>
        /// 同時使用デバイス数に応じて、デバイス数、デバイス種別＿稼働カウントを増やす。
        /// 稼働年月を調整する。
        /// </summary>
        public void CtiCountUp(int ctiTypeInt)
        {
            // 稼働年月を調整する
            DateTime now = Adjust();
            // Cd is stamped after Adjust, so the next Adjust sees the current month and keeps Cm.
            Cd = now;

            Ct++; // 稼働総合カウント
            Cm++; // 稼働現在カウント
            // デバイス種別＿稼働カウント
            var dic = Cc;
            if (dic == null)
            {
                Cc = dic = new Dictionary<int, int>();
            }
            dic.TryGetValue(ctiTypeInt, out int value);
            // A missing key starts from 0 because TryGetValue leaves value at its default.
            dic[ctiTypeInt] = value + 1;

            // 残数：年月データ
            int yearMonth = now.Year * 100 + now.Month;
            var dicYear = Cy;
            if (dicYear == null)
            {
                Cy = dicYear = new Dictionary<int, int>();
            }
            else
            {
                // 過去の年月データは２０件分だけ保持し、それより古いものは削除する。
                RemoveOldData(dicYear, yearMonth);
            }
            dicYear.TryGetValue(yearMonth, out int value2);
            // Adjust has just set this entry equal to Cm whenever Cm is positive, so both grow
            // together; for example, 3 and 3 become 4 and 4.
            dicYear[yearMonth] = value2 + 1;
        }

        private static void RemoveOldData(Dictionary<int, int> dicYearMonth, int yearMonth)
        {
            // Only months before the current one are candidates, sorted oldest first. All but the
            // newest 20 are removed, so 23 older months lose the 3 oldest, while 20 or fewer lose
            // none.
            int[] years = dicYearMonth.Keys.Where(y => y < yearMonth).ToArray();
            Array.Sort(years);
            for (int i = 0; i < years.Length - 20; i++)
            {
                dicYearMonth.Remove(years[i]);
            }
        }

        /// <summary>
        /// 複数あるデバイス種別の中で、最大数を報告用のデバイス種別デバイス数に保持する。
        /// </summary>
        /// <param name="info"></param>
        public void SetCtiDeviceCount(ClientInfoSimple info)
        {
            var dic = Cc;
            if (dic == null || dic.Count == 0)
            {
                return;
            }
            // Because the comparison is strict, the first of several equal maxima in enumeration
            // order wins. A null or empty Cc returns early and leaves info's values unchanged.
            // After construction that means CtiMaxDeviceType stays -1, and CompactEncodeInternal
            // then omits the field.
            int type = -1;
            int count = int.MinValue;
            foreach (var pair in dic)
            {
                if (count < pair.Value)
                {
                    type = pair.Key;
                    count = pair.Value;
                }
            }
            info.CtiMaxDeviceType = type;
            info.CtiMaxDeviceTotal = count;
        }
    }
}
