namespace WebApiCommon.VerInfo
{
    /// <summary>
    /// Full usage report sent with a version check: V is the version, P, S and M the parts.
    /// </summary>
    public class ClientInfo
    {
        public string V { get; set; }
        public PData P { get; set; }
        public SData S { get; set; }
        public MData M { get; set; }
    }
}
