namespace DataStructure.Net
{
	/// <summary>
	/// DB サマリー
	/// </summary>
	public class AccessContent
	{
		/// <summary>アクセス時間（秒）(の総和）</summary>
		public double TotalAccessTimeSec { get; set; }
		
		/// <summary>アクセス時間（時間）</summary>
		public string TotalAccessHours => (TotalAccessTimeSec / (3600)).ToString("F1") + " 時間";
	}
}
