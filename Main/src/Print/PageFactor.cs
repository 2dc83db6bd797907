using System;

namespace Main.Print
{
    /// <summary>
    /// 印刷倍率。倍率の指定か、横幅を 1 ページに収める指定のどちらか。
    /// </summary>
    public class PageFactor
    {
        /// <summary>
        /// 倍率の種類
        /// </summary>
        public enum Type
        {
            /// <summary>倍率で拡大・縮小する</summary>
            Factor,
            /// <summary>横幅を 1 ページに収める</summary>
            WidthOnePage,
        }

        /// <summary>
        /// 倍率の種類
        /// </summary>
        public Type FactorType { get; set; }

        /// <summary>
        /// 倍率 (1.0 で等倍)。FactorType が Factor のときだけ使う。
        /// </summary>
        public double Factor { get; set; }

        /// <summary>
        /// 等倍。保存した設定から読み込むときにも使う。
        /// </summary>
        public PageFactor() : this(1.0)
        {
        }

        public PageFactor(double factor)
        {
            FactorType = Type.Factor;
            Factor = factor;
        }

        public PageFactor(Type factorType)
        {
            FactorType = factorType;
            Factor = 1.0;
        }

        public override bool Equals(object obj)
        {
            if (!(obj is PageFactor other)) return false;
            if (FactorType != other.FactorType) return false;
            // The factor counts only for Type.Factor, compared as whole percents as the window shows them.
            return FactorType != Type.Factor || Math.Round(Factor * 100) == Math.Round(other.Factor * 100);
        }

        public override int GetHashCode()
        {
            return FactorType == Type.Factor ? Math.Round(Factor * 100).GetHashCode() : FactorType.GetHashCode();
        }

        public override string ToString()
        {
            switch (FactorType)
            {
                case Type.WidthOnePage:
                    return "横幅を 1 ページに収める";
                default:
                    return $"{Math.Round(Factor * 100)}％";
            }
        }
    }
}
