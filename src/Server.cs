using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;

namespace Ixlaren
{
    // 우편함의 소식 하나. 번호는 늘기만 한다.
    [DataContract]
    public sealed class ServerMsg
    {
        [DataMember(Name = "id")]   public long Id;
        [DataMember(Name = "body")] public string Body;
    }

    // 서버 답. 부른 일이 채우는 칸만 찬다.
    [DataContract]
    public sealed class ServerReply
    {
        [DataMember(Name = "code")]  public string Code;                  // register
        [DataMember(Name = "cands")] public string Cands;                 // peer: 모르는 번호면 ""
        [DataMember(Name = "msgs")]  public List<ServerMsg> Msgs;         // recv
        [DataMember(Name = "live")]  public bool Live;                    // send: 상대가 허브에 붙어 있다
        [DataMember(Name = "age")]   public int Age;                      // send: 상대가 마지막으로 등록한 뒤 지난 초
        [DataMember(Name = "ages")]  public Dictionary<string, int> Ages; // online
        [DataMember(Name = "on")]    public List<string> On;              // online: 허브에 붙어 있는 번호
    }

    /// <summary>
    /// 프로그램의 서버: 6자리 번호 등록, 상대 후보 찾기, 우편함 주고받기, 켜짐 확인.
    /// 닿지 않으면 null 을 돌려준다 (던지지 않는다).
    /// </summary>
    public static class Server
    {
        // IXLAREN_SERVER=http://127.0.0.1:8787/ 처럼 주면 서버 주소가 모두 여기서 나온다 (STUN 은 같은 호스트의 포트+1, +2)
        public static readonly Uri Setting = Parse(Environment.GetEnvironmentVariable("IXLAREN_SERVER"));

        static readonly string Api = Address("https://server.example/api/");
        static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        static Uri Parse(string s)
        {
            Uri u;
            if (string.IsNullOrEmpty(s) || !Uri.TryCreate(s.EndsWith("/") ? s : s + "/", UriKind.Absolute, out u)) return null;
            return u;
        }

        // 주어진 주소의 경로를 설정 주소 아래로 옮긴다. ws(s) 주소는 ws(s) 로 남는다. 설정이 없으면 그대로
        public static string Address(string given)
        {
            if (Setting == null) return given;
            var u = new Uri(given);
            string s = new Uri(Setting, u.PathAndQuery.TrimStart('/')).ToString();
            bool ws = u.Scheme == "ws" || u.Scheme == "wss";
            return ws ? "ws" + s.Substring(4) : s;   // http → ws, https → wss
        }

        static async Task<ServerReply> Call(string op, params string[] form)
        {
            try
            {
                var f = new List<KeyValuePair<string, string>>();
                for (int i = 0; i + 1 < form.Length; i += 2) f.Add(new KeyValuePair<string, string>(form[i], form[i + 1] ?? ""));
                var r = await Http.PostAsync(Api + op, new FormUrlEncodedContent(f)).ConfigureAwait(false);
                if (!r.IsSuccessStatusCode) return null;
                byte[] body = await r.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                using (var ms = new MemoryStream(body))
                {
                    var j = new DataContractJsonSerializer(typeof(ServerReply),
                        new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });
                    return (ServerReply)j.ReadObject(ms);
                }
            }
            catch { return null; }
        }

        // 이 열쇠가 쥔 번호. code 가 없거나 모르는 번호거나 남의 것이면 새 번호. 고정 번호는 풀리지 않는다
        public static async Task<string> RegisterAsync(string code, string key, string cands, bool fixedOn)
        {
            var r = await Call("register", "code", code, "key", key, "cands", cands, "fixed", fixedOn ? "1" : "0").ConfigureAwait(false);
            return r != null ? r.Code : null;
        }

        // 그 번호 우편함에서 after 보다 큰 번호의 소식, 오름차순
        public static async Task<List<KeyValuePair<long, string>>> RecvAsync(string code, long after)
        {
            var r = await Call("recv", "code", code, "after", after.ToString()).ConfigureAwait(false);
            if (r == null || r.Msgs == null) return null;
            return r.Msgs.OrderBy(m => m.Id).Select(m => new KeyValuePair<long, string>(m.Id, m.Body)).ToList();
        }

        public static async Task<string> PeerAsync(string code)
        {
            var r = await Call("peer", "code", code).ConfigureAwait(false);
            return r == null ? null : (r.Cands ?? "");
        }

        public static async Task<bool> SendAsync(string code, string body)
        {
            return await SendExAsync(code, body).ConfigureAwait(false) != null;
        }

        // 보낸 뒤 상대가 허브에 붙어 있는지(Live), 마지막 등록이 몇 초 전인지(Age). 못 보내면 null
        public static Task<ServerReply> SendExAsync(string code, string body)
        {
            return Call("send", "code", code, "body", body);
        }

        public static Task ByeAsync(string code, string key)
        {
            return Call("bye", "code", code, "key", key);
        }

        // 번호마다 마지막 등록 뒤 지난 초, 그리고 허브에 붙어 있는 번호
        public static async Task<Tuple<Dictionary<string, int>, IEnumerable<string>>> OnlineAsync(List<string> codes)
        {
            var r = await Call("online", "codes", string.Join(",", codes)).ConfigureAwait(false);
            if (r == null) return null;
            return Tuple.Create(r.Ages ?? new Dictionary<string, int>(), (IEnumerable<string>)(r.On ?? new List<string>()));
        }
    }
}
