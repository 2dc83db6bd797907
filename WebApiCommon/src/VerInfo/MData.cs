/*
 * Plain data holder of eight auto-properties, two float and six int, with no logic of its own.
 */
namespace WebApiCommon.VerInfo
{
    public class MData
    {
        public float D { get; set; }
        public int M { get; set; }
        public float V { get; set; }
        public int C { get; set; }
        public int Sc { get; set; }
        public int Sw { get; set; }
        public int Sh { get; set; }
        public int N { get; set; }
    }
}
