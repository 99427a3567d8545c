using System;
using System.IO;
using System.IO.Pipes;

namespace Ixlaren
{
    // 서비스(IxlarenService)에 부탁하기. Ctrl+Alt+Del은 서비스만 보낼 수 있다(SendSAS).
    internal static class SvcClient
    {
        public const string Pipe = "IxlarenService";

        // 되면 null, 안 되면 보는 쪽에 보여 줄 까닭. UI 스레드에서 부르므로 오래 기다리지 않는다.
        public static string SendSas()
        {
            try
            {
                using (var p = new NamedPipeClientStream(".", Pipe, PipeDirection.InOut))
                {
                    try { p.Connect(1000); }
                    catch (TimeoutException) { return "이 PC에 리모 서비스가 없습니다 (설치판에서만 됩니다)"; }
                    var w = new StreamWriter(p) { AutoFlush = true };
                    w.WriteLine("SAS");
                    var answer = new StreamReader(p).ReadLineAsync();
                    if (!answer.Wait(2000)) return "서비스가 답하지 않습니다";
                    return answer.Result == "OK" ? null : answer.Result ?? "서비스가 답하지 않습니다";
                }
            }
            catch (Exception e) { return e.Message; }
        }
    }
}
