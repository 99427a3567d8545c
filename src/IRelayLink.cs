using System;
using System.Threading.Tasks;

namespace Ixlaren
{
    /// <summary>중계 서버나 터널처럼 글과 이진 조각을 나르는 한 줄의 길.</summary>
    public interface IRelayLink : IDisposable
    {
        event Action<string> TextReceived;
        event Action<byte[]> BinaryReceived;
        bool IsOpen { get; }
        Task SendTextAsync(string s);
        Task SendBinaryAsync(byte[] data);
    }
}
