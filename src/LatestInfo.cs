using System.Runtime.Serialization;

namespace Ixlaren
{
    // latest.json 한 장. 크기가 0 이하이거나 확인값이 비면 그 확인은 건너뛴다.
    [DataContract]
    public sealed class LatestInfo
    {
        /// <summary>
        /// JSON members left out stay null or 0, so the matching check is skipped.
        /// </summary>
        [DataMember(Name = "version")]     public string Version;
        [DataMember(Name = "date")]        public string Date;
        [DataMember(Name = "size")]        public long Size;
        [DataMember(Name = "sha256")]      public string Sha256;
        [DataMember(Name = "setupSize")]   public long SetupSize;
        [DataMember(Name = "setupSha256")] public string SetupSha256;
    }
}
