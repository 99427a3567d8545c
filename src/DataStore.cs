/*
 * Loads and saves the single IxlarenSettings instance used by the program. Load reads it once and
 * caches it, preferring JSON carried in the executable by Payload over the file under Dir. Save
 * writes back to whichever source was used. An embedded store is rewritten by building a new
 * executable holding only the address book and swapping it in. The class also builds dedicated
 * executables, maintains the recent list, and encodes stored secrets with DPAPI or a byte XOR.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;

namespace Ixlaren
{
    // 설정은 실행 파일 뒤에 붙은 페이로드(전용 파일)에 있으면 그것을, 없으면 실행 폴더의 ixlaren.json 을 쓴다.
    public static class DataStore
    {
        private static IxlarenSettings _cache;
        private static bool _unread;     // 있던 설정 파일을 읽지 못했다 — 덮기 전에 옆에 남긴다

        public static string Dir
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Ixlaren_Data"); }
        }

        private static string FilePath
        {
            get { return Path.Combine(Dir, "ixlaren.json"); }
        }

        public static bool Exists
        {
            get { return Embedded || File.Exists(FilePath); }
        }

        public static bool Embedded { get; private set; }

        public static IxlarenSettings Load()
        {
            // Later calls return the same instance, so changes callers make to it are what Save
            // writes.
            if (_cache != null) return _cache;
            try
            {
                byte[] payload = Payload.Read(Payload.ExePath);
                if (payload != null)
                {
                    using (MemoryStream ms = new MemoryStream(payload))
                        _cache = (IxlarenSettings)new DataContractJsonSerializer(typeof(IxlarenSettings)).ReadObject(ms);
                    Embedded = true;
                }
                else if (File.Exists(FilePath))
                {
                    using (FileStream fs = File.OpenRead(FilePath))
                        _cache = (IxlarenSettings)new DataContractJsonSerializer(typeof(IxlarenSettings)).ReadObject(fs);
                }
            }
            catch { _unread = File.Exists(FilePath); }
            if (_cache == null) _cache = new IxlarenSettings();
            // The deserializer does not run field initializers, so lists missing from the JSON
            // arrive as null and are filled here.
            if (_cache.Book == null) _cache.Book = new List<BookEntry>();
            if (_cache.Recent == null) _cache.Recent = new List<BookEntry>();
            if (_cache.Trusted == null) _cache.Trusted = new List<TrustedKey>();
            if (_cache.Wake == null) _cache.Wake = new List<BookEntry>();
            return _cache;
        }

        // 실패하면 오류 메시지, 성공하면 null.
        public static string Save()
        {
            if (Embedded) return SaveEmbedded();
            try
            {
                Directory.CreateDirectory(Dir);
                if (_unread) { File.Copy(FilePath, FilePath + ".bad", true); _unread = false; }   // 주소록과 키를 잃지 않도록
                string tmp = FilePath + ".tmp";
                using (FileStream fs = File.Create(tmp))
                    new DataContractJsonSerializer(typeof(IxlarenSettings)).WriteObject(fs, Load());
                // Writing to .tmp first means a failed serialization leaves the existing file
                // untouched; File.Replace then swaps the new file in.
                if (File.Exists(FilePath)) File.Replace(tmp, FilePath, null);
                else File.Move(tmp, FilePath);
                return null;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        // 전용 파일에는 주소록만 남긴다. 새 실행 파일을 만든 뒤 지금 파일을 .prev.exe 로 옮기고 바꿔 넣는다.
        private static string SaveEmbedded()
        {
            try
            {
                string exe = Payload.ExePath;
                string dir = Path.GetDirectoryName(exe);
                string name = Path.GetFileNameWithoutExtension(exe);
                string newExe = Path.Combine(dir, name + ".new.exe");
                string prevExe = Path.Combine(dir, name + ".prev.exe");
                // Only Book survives. Recent, Trusted, Wake and the other settings are not written
                // into the executable.
                IxlarenSettings s = new IxlarenSettings { Book = Load().Book };
                byte[] json;
                using (MemoryStream ms = new MemoryStream())
                {
                    new DataContractJsonSerializer(typeof(IxlarenSettings)).WriteObject(ms, s);
                    json = ms.ToArray();
                }
                File.WriteAllBytes(newExe, Payload.Append(Payload.StripFrom(File.ReadAllBytes(exe)), json));
                bool prevLocked = false;
                try
                {
                    if (File.Exists(prevExe)) File.Delete(prevExe);
                }
                catch
                {
                    prevLocked = true;
                }
                // If an old .prev.exe cannot be deleted, the new bytes are copied over the
                // executable directly instead of renaming.
                if (prevLocked)
                {
                    File.Copy(newExe, exe, true);
                    File.Delete(newExe);
                }
                else
                {
                    File.Move(exe, prevExe);
                    File.Move(newExe, exe);
                }
                return null;
            }
            catch (Exception ex)
            {
                return "전용 리모 파일에 저장하지 못했습니다: " + ex.Message;
            }
        }

        /// <summary>
        /// Deletes the .prev.exe and .new.exe files that SaveEmbedded can leave beside the
        /// executable. An exception stops the loop and is ignored.
        /// </summary>
        public static void CleanEmbeddedLeftovers()
        {
            try
            {
                string exe = Payload.ExePath;
                string dir = Path.GetDirectoryName(exe);
                string name = Path.GetFileNameWithoutExtension(exe);
                foreach (string f in new[] { Path.Combine(dir, name + ".prev.exe"), Path.Combine(dir, name + ".new.exe") })
                {
                    if (File.Exists(f)) File.Delete(f);
                }
            }
            catch { }
        }

        /// <summary>
        /// Writes target as the current executable's bytes after Payload.StripFrom, with a JSON
        /// settings object holding only entries appended by Payload.Append. Exceptions reach the
        /// caller.
        /// </summary>
        public static void MakeDedicated(string target, List<BookEntry> entries)
        {
            IxlarenSettings s = new IxlarenSettings { Book = entries };
            byte[] json;
            using (MemoryStream ms = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(IxlarenSettings)).WriteObject(ms, s);
                json = ms.ToArray();
            }
            byte[] exe = Payload.StripFrom(File.ReadAllBytes(Payload.ExePath));
            File.WriteAllBytes(target, Payload.Append(exe, json));
        }

        public static void NoteRecent(string code, bool keyed)
        {
            // Does nothing for an embedded store or when no settings file exists yet, so no file
            // is created here.
            if (!Exists || Embedded) return;
            IxlarenSettings s = Load();
            // The old entry's Mac and wake fields carry over into the new front entry, while keyed
            // codes are only removed. Example: recent [A, B, C] and an unkeyed call for C gives
            // [C, A, B].
            BookEntry old = s.Recent.FirstOrDefault(r => r.Code == code);
            s.Recent.RemoveAll(r => r.Code == code);
            if (!keyed)
            {
                s.Recent.Insert(0, new BookEntry
                {
                    Code = code,
                    Last = DateTime.UtcNow.Ticks,
                    Mac = old != null ? old.Mac : null,
                    WolIp = old != null ? old.WolIp : null,
                    WolAddr = old != null ? old.WolAddr : null
                });
            }
            // Keeps at most 8 recent entries.
            if (s.Recent.Count > 8) s.Recent.RemoveRange(8, s.Recent.Count - 8);
            BookEntry book = s.Book.FirstOrDefault(x => x.Code == code);
            if (book != null) book.Last = DateTime.UtcNow.Ticks;
            // The error string returned by Save is discarded.
            Save();
        }

        public static string Protect(string text)
        {
            // Bound to the current Windows user with a fixed entropy string. Unprotect returns
            // null on bad Base64 or when decryption fails, for example under another user.
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(text), Encoding.UTF8.GetBytes("ixlaren-acct"), DataProtectionScope.CurrentUser));
        }

        public static string Unprotect(string data)
        {
            try
            {
                byte[] plain = ProtectedData.Unprotect(Convert.FromBase64String(data), Encoding.UTF8.GetBytes("ixlaren-acct"), DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(plain);
            }
            catch
            {
                return null;
            }
        }

        public static string Hide(string pass)
        {
            if (string.IsNullOrEmpty(pass)) return null;
            byte[] b = Encoding.UTF8.GetBytes(pass);
            // Byte i is XORed with the low byte of 90 + 7i (90, 97, 104, and so on, wrapping past
            // 255). Unhide applies the same XOR to reverse it. Null or empty input gives null.
            for (int i = 0; i < b.Length; i++) b[i] ^= (byte)(90 + i * 7);
            return Convert.ToBase64String(b);
        }

        public static string Unhide(string hidden)
        {
            if (string.IsNullOrEmpty(hidden)) return null;
            try
            {
                byte[] b = Convert.FromBase64String(hidden);
                for (int i = 0; i < b.Length; i++) b[i] ^= (byte)(90 + i * 7);
                return Encoding.UTF8.GetString(b);
            }
            catch
            {
                return null;
            }
        }
    }
}
