/*
 * Carries one received custom data message: the name given when sending, the raw bytes and the
 * original message info. GetData turns the bytes back into an object of the sender's class.
 */
using System;
using UtilitiesLib.Basic;

namespace DataStructure.Net
{
	/// <summary>
	/// カスタムデータ受信イベント
	/// </summary>
	public class CustomDataEventArgs : EventArgs
	{
		/// <summary>送信時に指定したカスタムデータ名</summary>
		public string Name { get; }
		
		/// <summary>受信したデータ</summary>
		public byte[] Bytes { get; }
		
		/// <summary>オリジナルのmessageInfo</summary>
		public DbMessageInfo MessageInfo { get; }

		/// <summary>
		/// カスタムデータ受信イベント
		/// </summary>
		public CustomDataEventArgs(string name, byte[] bytes, DbMessageInfo messageInfo)
		{
			Name = name;
			Bytes = bytes;
			MessageInfo = messageInfo;
		}

		/// <summary>送信したクラスのインスタンスにデシリアライズして取得する</summary>
		public T GetData<T>() where T : class
		{
			// Deserializes Bytes again on every call. The ! only silences the nullable warning and
			// adds no runtime check.
			return JsonUtility.NetDeserialize<T>(Bytes, true)!;
		}
	}
}
