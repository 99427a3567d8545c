using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization.Json;
using Xunit;

namespace Ixlaren.Tests
{
    public class StoreTests
    {
        [Fact]
        public void CandidatesRoundTripKeepsKnownKindsInOrderAndSkipsBadParts()
        {
            var c = new Dictionary<string, IPEndPoint>
            {
                ["v6"] = new IPEndPoint(IPAddress.Parse("2001:db8::5"), 4000),
                ["lan"] = new IPEndPoint(IPAddress.Parse("192.168.0.7"), 50123),
                ["relay"] = new IPEndPoint(IPAddress.Loopback, 9),
            };
            string text = Candidates.Make(c);
            // The relay entry is dropped, lan comes before v6, and the IPv6 address is bracketed.
            Assert.Equal("lan=192.168.0.7:50123;v6=[2001:db8::5]:4000", text);

            // The appended parts are each refused: empty kind, unparsable endpoint, port 0 and
            // port 70000. Only the two original entries are left.
            var back = Candidates.Parse(text + ";=1.2.3.4:5;stun=nope;upnp=1.2.3.4:0;pmp=1.2.3.4:70000");
            Assert.Equal(2, back.Count);
            Assert.Equal(c["lan"], back["lan"]);
            Assert.Equal(c["v6"], back["v6"]);
        }

        [Fact]
        public void IsHardOnlyWhenBothStunMappingsDiffer()
        {
            var a = new IPEndPoint(IPAddress.Parse("203.0.113.9"), 40000);
            // A single stun mapping, or two equal ones, is not hard. A different port or a
            // different address is.
            Assert.False(Candidates.IsHard(new Dictionary<string, IPEndPoint> { ["stun"] = a }));
            Assert.False(Candidates.IsHard(new Dictionary<string, IPEndPoint> { ["stun"] = a, ["stun2"] = new IPEndPoint(a.Address, a.Port) }));
            Assert.True(Candidates.IsHard(new Dictionary<string, IPEndPoint> { ["stun"] = a, ["stun2"] = new IPEndPoint(a.Address, 40001) }));
            Assert.True(Candidates.IsHard(new Dictionary<string, IPEndPoint> { ["stun"] = a, ["stun2"] = new IPEndPoint(IPAddress.Parse("203.0.113.10"), 40000) }));
        }

        [Fact]
        public void DedicatedCopyCarriesTheBookAndIsStrippedBeforeRestamping()
        {
            string dir = Path.Combine(Path.GetTempPath(), "ixlaren-test-" + Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            try
            {
                string first = Path.Combine(dir, "a.exe");
                var book = new List<BookEntry> { new BookEntry { Name = "사무실", Code = "123456", Pass = DataStore.Hide("4321") } };
                DataStore.MakeDedicated(first, book);

                // Payload.Read returns the JSON settings written into the copy. The book password
                // stays hidden inside it.
                byte[] json = Payload.Read(first);
                Assert.NotNull(json);
                IxlarenSettings s;
                using (var ms = new MemoryStream(json))
                    s = (IxlarenSettings)new DataContractJsonSerializer(typeof(IxlarenSettings)).ReadObject(ms);
                Assert.Equal("사무실", s.Book[0].Name);
                Assert.Equal("4321", DataStore.Unhide(s.Book[0].Pass));

                byte[] exe = File.ReadAllBytes(Payload.ExePath);
                // Stripping the payload from the copy gives the same bytes as stripping the
                // running exe.
                Assert.Equal(Payload.StripFrom(exe), Payload.StripFrom(File.ReadAllBytes(first)));
                // Appending after a strip replaces the payload instead of stacking a second one.
                byte[] twice = Payload.Append(Payload.StripFrom(File.ReadAllBytes(first)), new byte[] { 1, 2, 3 });
                File.WriteAllBytes(first, twice);
                Assert.Equal(new byte[] { 1, 2, 3 }, Payload.Read(first));
                // A missing file reads as null.
                Assert.Null(Payload.Read(Path.Combine(dir, "missing.exe")));
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void UnreadableSettingsFileIsKeptWhenSaveWritesOverIt()
        {
            string file = Path.Combine(DataStore.Dir, "ixlaren.json");
            // The private static _cache is cleared so Load reads the file. It is cleared again in
            // finally so later tests do not see this book.
            var cache = typeof(DataStore).GetField("_cache", BindingFlags.NonPublic | BindingFlags.Static);
            Directory.CreateDirectory(DataStore.Dir);
            File.WriteAllText(file, "{ \"Book\": [ 깨진");
            try
            {
                cache.SetValue(null, null);
                // Broken JSON loads as an empty book, not an exception.
                Assert.Empty(DataStore.Load().Book);
                Assert.Null(DataStore.Save());
                // Save keeps the unreadable original as ".bad" before writing over it.
                Assert.Equal("{ \"Book\": [ 깨진", File.ReadAllText(file + ".bad"));
            }
            finally
            {
                cache.SetValue(null, null);
                File.Delete(file); File.Delete(file + ".bad");
            }
        }

        [Fact]
        public void HideRoundTripsAndRejectsGarbage()
        {
            Assert.Equal("비밀 pass 1234", DataStore.Unhide(DataStore.Hide("비밀 pass 1234")));
            // Hidden text must differ from the input.
            Assert.NotEqual("1234", DataStore.Hide("1234"));
            // Hide of an empty string gives null, and Unhide of non-base64 text gives null.
            Assert.Null(DataStore.Hide(""));
            Assert.Null(DataStore.Unhide("not base64!"));
        }
    }
}
