/*
 * Commit request with db age, setting age, lock numbers and the committed file, whose bytes travel
 * as a Base64 string written and read through the two helper methods.
 */
using System;

namespace WebApiCommon.Db
{
    public class CommitRequest : DbRequest
    {
        public long Age { get; set; }

        public long SettingAge { get; set; } = -1;

        public long[] LockNos { get; set; }

        //多くのリクエストに比べて大容量になる可能性が高いので
        //圧縮しておくべき
        //(が、先にリクエストを非同期化し、非同期通信に対するデータ送信ファイルの圧縮は
        // 非対応なので、ファイルをBase64文字列に加工して送信するとき、
        // 送信データを圧縮する方式にする)
        public string CommittingFileName { get; set; }

        public string CommittingBase64 { get; set; }

        public void SetCommittingBytes(byte[] bytes)
        {
            // Null bytes leave any earlier Base64 string in place.
            if (bytes == null) { return; }

            CommittingBase64 = Convert.ToBase64String(bytes);
        }

        public byte[] GetCommittingBytes()
        {
            // A null or empty string reads back as null, never as an empty array.
            if (string.IsNullOrEmpty(CommittingBase64)) { return null; }

            return Convert.FromBase64String(CommittingBase64);
        }
    }
}
