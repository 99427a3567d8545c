/*
 * Creates and uses a remote-support account from an id and a password. Two keys are derived
 * locally with PBKDF2-SHA256 at 100000 iterations. One is the login key sent to the server, and
 * the other wraps a random 32-byte account secret before it is uploaded. CreateAsync makes the
 * secret, and LoginAsync downloads the wrapped secret and unwraps it. Every server call goes
 * through Post with JSON built by hand through J, and error names come back through Explain as
 * Korean messages. Instance methods rely on Id, _password and _s having been filled by CreateAsync
 * or LoginAsync.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace Ixlaren
{
    // 계정에 올려 둔 PC 한 대. 연결 코드와 부를 이름이다.
    [DataContract]
    public sealed class AccountPc
    {
        [DataMember(Name = "code")]  public string Code;
        [DataMember(Name = "name")]  public string Name;
        [DataMember(Name = "added")] public long Added;
    }

    /// <summary>
    /// One reply shape serves every endpoint. Fields missing from the JSON stay null or 0, so
    /// callers treat a null Error as success.
    /// </summary>
    [DataContract]
    sealed class AccountReply
    {
        [DataMember(Name = "uid")]   public string Uid;
        [DataMember(Name = "id")]    public string Id;
        [DataMember(Name = "encS")]  public string EncS;
        [DataMember(Name = "pcs")]   public List<AccountPc> Pcs;
        /// <summary>
        /// Post also sets "net" by itself, and LoginAsync passes "crypt" to Explain, so those names
        /// never need to come from the server.
        /// </summary>
        [DataMember(Name = "error")] public string Error;   // taken · badid · wrong · locked · bad · server
        [DataMember(Name = "until")] public long Until;      // locked 일 때, 풀리는 때 (ms)
    }

    // 아이디와 암호로 만드는 원격 지원 계정이다.
    //
    // 열쇠는 서버가 주지 않는다. 아이디와 암호에서 만들고, 서버한테는 그 서명만 보낸다.
    // 계정 비밀은 암호에서 만든 다른 열쇠로 한 번 더 씌워 올린다. 서명과 열쇠가 달라서,
    // 서버 DB만으로는 내용을 읽지 못한다.
    //
    // 네트워크를 쓰기 때문에 모든 메서드가 동기 HTTP를 내지 않도록 Task 로 돌려준다.
    // 호출 쪽은 Dispatcher(UI 스레드)에서 await 하면 된다.
    public sealed class Account
    {
        /// <summary>
        /// Shared by every call, with a 15-second timeout. A timeout throws inside Post and becomes
        /// the "net" error.
        /// </summary>
        static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        public string Id { get; private set; }
        public string Uid { get; private set; }
        /// <summary>
        /// Replaced whole by the server's list, never merged.
        /// </summary>
        public List<AccountPc> Pcs { get; private set; }

        /// <summary>
        /// Set only by CreateAsync or LoginAsync. ChangeAsync re-wraps it without changing it, so
        /// Verifier stays the same across an id or password change.
        /// </summary>
        byte[] _s;             // 계정 비밀 (32바이트)
        /// <summary>
        /// Kept because every instance call derives the login key again from Id and this value.
        /// </summary>
        string _password;      // 이 프로세스 기억 안에서만

        // 계정 자리 이름이다. uid에 붙여서 PC 코드와 갈라진다.
        public string Kid { get { return "acct:" + Uid; } }
        // 이 계정 아래 PC가 같이 알아볼 말이다.
        public string Verifier { get { return PcVerifier(_s); } }
        public string Password { get { return _password; } }

        /// <summary>
        /// Null becomes empty, then the value is trimmed and lowercased, so " Bob_1 " gives
        /// "bob_1". Because the id is part of the salt, both spellings derive the same keys.
        /// </summary>
        public static string Normalize(string id) { return (id ?? "").Trim().ToLowerInvariant(); }

        /// <summary>
        /// After normalizing, the id must be 4 to 20 characters from a-z, 0-9, '_', '.' and '-'.
        /// For example "ab" fails and "bob.k" passes. In this file only RelayOkAsync calls it.
        /// </summary>
        public static bool ValidId(string id)
        {
            id = Normalize(id);
            if (id.Length < 4 || id.Length > 20) return false;
            foreach (char c in id)
            {
                if (c >= 'a' && c <= 'z') continue;
                if (c >= '0' && c <= '9') continue;
                if (c == '_' || c == '.' || c == '-') continue;
                return false;
            }
            return true;
        }

        // 되돌릴 수 없도록: 서버용 로그인 서명 · 계정 비밀을 씌우는 키를 따로 낸다.
        static byte[] Derive(string password, string label, string id)
        {
            using (var h = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(password),
                Encoding.UTF8.GetBytes(label + "|" + Normalize(id)), 100000, HashAlgorithmName.SHA256))
                return h.GetBytes(32);
        }

        /// <summary>
        /// Base64 of 32 bytes, which is 44 characters.
        /// </summary>
        static string LoginKey(string id, string password)
        {
            return Convert.ToBase64String(Derive(password, "ixlaren-login", id));
        }

        /// <summary>
        /// Unlock must use the same label, the same "acct" argument and the same id and password,
        /// or the blob will not open.
        /// </summary>
        static string Lock(byte[] s, string id, string password)
        {
            var c = new Crypto(Derive(password, "ixlaren-kek", id), "acct");
            return Convert.ToBase64String(c.Seal(s, 0, s.Length));
        }

        /// <summary>
        /// A null or malformed encS throws from Convert.FromBase64String. LoginAsync turns any such
        /// throw into the "crypt" message.
        /// </summary>
        static byte[] Unlock(string encS, string id, string password)
        {
            byte[] blob = Convert.FromBase64String(encS);
            var c = new Crypto(Derive(password, "ixlaren-kek", id), "acct");
            return c.Open(blob, 0, blob.Length);
        }

        // 계정 비밀 → PC가 같이 알아볼 서명 키. 이 줄을 바꾸면
        // 이미 등록된 PC가 모두 탈락한다.
        public static string PcVerifier(byte[] s)
        {
            using (var h = new System.Security.Cryptography.HMACSHA256(s))
                return Convert.ToBase64String(h.ComputeHash(Encoding.UTF8.GetBytes("ixlaren-acct-pc")));
        }

        /// <summary>
        /// Any exception, including a timeout or a body that is not JSON, yields Error "net". A
        /// non-2xx reply that parses but has no error field yields "server".
        /// </summary>
        static async Task<AccountReply> Post(string op, string json)
        {
            try
            {
                var r = await Http.PostAsync(Server.Address("https://remote-account.example/api/acct/") + op,
                    new StringContent(json, Encoding.UTF8, "application/json"));
                string body = await r.Content.ReadAsStringAsync();
                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(body)))
                {
                    var j = new DataContractJsonSerializer(typeof(AccountReply));
                    var reply = (AccountReply)j.ReadObject(ms);
                    if (!r.IsSuccessStatusCode && reply.Error == null) reply.Error = "server";
                    return reply;
                }
            }
            catch
            {
                return new AccountReply { Error = "net" };
            }
        }

        // JSON 문자열 값을 직접 만든다.
        static string J(string s)
        {
            var sb = new StringBuilder("\"");
            foreach (char c in s ?? "")
            {
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                else sb.Append(c);
            }
            return sb.Append('"').ToString();
        }

        /// <summary>
        /// Unknown names fall to the default message with the name appended. until is Unix
        /// milliseconds shown as local HH:mm, and 0 gives the fixed ten-minute text instead.
        /// </summary>
        public static string Explain(string error, long until)
        {
            switch (error)
            {
                case "taken": return "이미 있는 아이디입니다. 다른 아이디를 쓰세요.";
                case "badid": return "아이디는 영문 소문자 · 숫자 · _ . - 로 4~20자입니다.";
                case "wrong": return "아이디 또는 암호가 맞지 않습니다. 5번 틀리면 10분 동안 잠깁니다.";
                case "locked":
                    string t = until > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(until).ToLocalTime().ToString("HH:mm") : null;
                    return "암호가 여러 번 틀려 잠겼습니다." + (t != null ? " " + t + " 이후에 다시 해 보세요." : " 10분 뒤에 다시 해 보세요.");
                case "net": return "서버에 닿지 않습니다. 인터넷 연결을 확인하세요.";
                case "crypt": return "계정 열쇠를 열지 못했습니다. 암호를 확인하세요.";
                default: return "서버 오류입니다. 잠시 뒤 다시 해 보세요. (" + error + ")";
            }
        }

        /// <summary>
        /// The secret comes from a cryptographic RNG on this side, and both derivations share one
        /// Task.Run. Returns (account, null) on success or (null, message) on error. A new account
        /// starts with an empty PC list.
        /// </summary>
        public static async Task<Tuple<Account, string>> CreateAsync(string id, string password)
        {
            id = Normalize(id);
            var s = new byte[32];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(s);
            string lk = null, enc = null;
            await Task.Run(() => { lk = LoginKey(id, password); enc = Lock(s, id, password); });
            var r = await Post("create", "{\"id\":" + J(id) + ",\"loginKey\":" + J(lk)
                + ",\"encS\":" + J(enc) + "}");
            if (r.Error != null) return Tuple.Create<Account, string>(null, Explain(r.Error, r.Until));
            return Tuple.Create(new Account { Id = id, Uid = r.Uid, _s = s, _password = password,
                Pcs = new List<AccountPc>() }, (string)null);
        }

        /// <summary>
        /// The server check comes first, then the unwrap. A failed unwrap or a secret that is not
        /// 32 bytes gives the "crypt" message instead of a half-made account.
        /// </summary>
        public static async Task<Tuple<Account, string>> LoginAsync(string id, string password)
        {
            id = Normalize(id);
            string lk = null;
            await Task.Run(() => { lk = LoginKey(id, password); });
            var r = await Post("login", "{\"id\":" + J(id) + ",\"loginKey\":" + J(lk) + "}");
            if (r.Error != null) return Tuple.Create<Account, string>(null, Explain(r.Error, r.Until));

            byte[] s = null;
            // Any exception is swallowed here, which leaves s null and leads to the length check
            // below.
            try { await Task.Run(() => { s = Unlock(r.EncS, id, password); }); }
            catch { }
            if (s == null || s.Length != 32)
                return Tuple.Create<Account, string>(null, Explain("crypt", 0));

            return Tuple.Create(new Account { Id = r.Id ?? id, Uid = r.Uid, _s = s, _password = password,
                Pcs = r.Pcs ?? new List<AccountPc>() }, (string)null);
        }

        // 중계 방을 쓰기 전에 서버에 계정을 확인한다. 맞으면 "ok", 아니면 오류 이름이다.
        public static async Task<string> RelayOkAsync(string id, string password, string room)
        {
            id = Normalize(id);
            if (!ValidId(id) || string.IsNullOrEmpty(password)) return "bad";
            string lk = null;
            await Task.Run(() => { lk = LoginKey(id, password); });
            var r = await Post("relayok", "{\"id\":" + J(id) + ",\"loginKey\":" + J(lk)
                + ",\"room\":" + J(room) + "}");
            return r.Error ?? "ok";
        }
        /// <summary>
        /// Uses the stored id and password.
        /// </summary>
        public Task<string> RelayOkAsync(string room) { return RelayOkAsync(Id, _password, room); }

        /// <summary>
        /// Derived again on each call, off the UI thread, since the key is never cached.
        /// </summary>
        async Task<string> LoginKeyAsync()
        {
            string lk = null;
            await Task.Run(() => { lk = LoginKey(Id, _password); });
            return lk;
        }

        // 오류는 문장으로 돌려주고, 성공하면 null. 내부 상태도 바꾼다.
        public async Task<string> AddPcAsync(string code, string name)
        {
            string lk = await LoginKeyAsync();
            var r = await Post("addpc", "{\"id\":" + J(Id) + ",\"loginKey\":" + J(lk)
                + ",\"code\":" + J(code) + ",\"name\":" + J(name) + "}");
            if (r.Error != null) return Explain(r.Error, r.Until);
            if (r.Pcs != null) Pcs = r.Pcs;
            return null;
        }
        public async Task<string> RemovePcAsync(string code)
        {
            string lk = await LoginKeyAsync();
            var r = await Post("rmpc", "{\"id\":" + J(Id) + ",\"loginKey\":" + J(lk)
                + ",\"code\":" + J(code) + "}");
            if (r.Error != null) return Explain(r.Error, r.Until);
            if (r.Pcs != null) Pcs = r.Pcs;
            return null;
        }
        /// <summary>
        /// Reuses the login endpoint. Unlike the add and remove calls, a missing list empties Pcs.
        /// </summary>
        public async Task<string> RefreshAsync()
        {
            string lk = await LoginKeyAsync();
            var r = await Post("login", "{\"id\":" + J(Id) + ",\"loginKey\":" + J(lk) + "}");
            if (r.Error != null) return Explain(r.Error, r.Until);
            Pcs = r.Pcs ?? new List<AccountPc>();
            return null;
        }

        /// <summary>
        /// Authenticates with the old id and key, then sends the new login key and the same secret
        /// wrapped under the new id and password. Local Id and password change only after success,
        /// so a failure leaves the old credentials in use. Uid and the secret stay as they were.
        /// </summary>
        public async Task<string> ChangeAsync(string newId, string newPassword)
        {
            newId = Normalize(newId);
            string lk = await LoginKeyAsync();
            string nlk = null, nenc = null;
            await Task.Run(() =>
            {
                nlk = LoginKey(newId, newPassword);
                nenc = Lock(_s, newId, newPassword);   // 같은 s를 새 열쇠로
            });
            var r = await Post("change", "{\"id\":" + J(Id) + ",\"loginKey\":" + J(lk)
                + ",\"newId\":" + J(newId) + ",\"newLoginKey\":" + J(nlk)
                + ",\"newEncS\":" + J(nenc) + "}");
            if (r.Error != null) return Explain(r.Error, r.Until);
            Id = newId; _password = newPassword;
            return null;
        }

        /// <summary>
        /// Local fields are left as they were, even after success.
        /// </summary>
        public async Task<string> DeleteAsync()
        {
            string lk = await LoginKeyAsync();
            var r = await Post("delete", "{\"id\":" + J(Id) + ",\"loginKey\":" + J(lk) + "}");
            return r.Error != null ? Explain(r.Error, r.Until) : null;
        }
    }
}
