/*
 * Data contracts that DataStore writes and reads as JSON: the settings root with its fixed-code,
 * account and option values, plus address book and recent entries, and trusted keys.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Ixlaren
{
    [DataContract]
    public sealed class BookEntry
    {
        [DataMember(Order = 1)] public string Name;
        [DataMember(Order = 2)] public string Code;
        [DataMember(Order = 3)] public string Pass;
        /// <summary>
        /// UTC ticks of the last use, set by DataStore.NoteRecent.
        /// </summary>
        [DataMember(Order = 4)] public long Last;
        [DataMember(Order = 5)] public string Kid;
        [DataMember(Order = 6)] public string Key;
        [DataMember(Order = 7)] public bool Stale;
        [DataMember(Order = 8)] public string Mac;
        [DataMember(Order = 9)] public string WolIp;
        [DataMember(Order = 10)] public string WolAddr;
    }

    [DataContract]
    public sealed class TrustedKey
    {
        [DataMember(Order = 1)] public string Kid;
        [DataMember(Order = 2)] public string Verifier;
        [DataMember(Order = 3)] public string Name;
        [DataMember(Order = 4)] public long Created;
        [DataMember(Order = 5)] public int Fails;
        [DataMember(Order = 6)] public long LockUntil;
        [DataMember(Order = 7)] public bool Disabled;
        [DataMember(Order = 8)] public long Last;
    }

    [DataContract]
    public sealed class IxlarenSettings
    {
        /// <summary>
        /// Order values, not declaration order, fix the member order in written JSON, so the lists
        /// with Order 4 to 6 and 14 sit between the scalar values.
        /// </summary>
        [DataMember(Order = 1)] public bool FixedOn;
        [DataMember(Order = 2)] public string FixedCode;
        [DataMember(Order = 3)] public string FixedKey;
        [DataMember(Order = 7)] public string AcctId;
        [DataMember(Order = 8)] public string AcctUid;
        [DataMember(Order = 9)] public string AcctPass;
        [DataMember(Order = 10)] public string LoginId;
        [DataMember(Order = 11)] public string LoginPass;
        [DataMember(Order = 12)] public bool RelayHigh;
        [DataMember(Order = 13)] public bool AutoLock;
        [DataMember(Order = 15)] public double HandlePos;
        /// <summary>
        /// These initializers apply only to new objects. Deserialization skips them, which is why
        /// DataStore.Load replaces null lists.
        /// </summary>
        [DataMember(Order = 4)] public List<BookEntry> Book = new List<BookEntry>();
        [DataMember(Order = 5)] public List<BookEntry> Recent = new List<BookEntry>();
        [DataMember(Order = 6)] public List<TrustedKey> Trusted = new List<TrustedKey>();
        [DataMember(Order = 14)] public List<BookEntry> Wake = new List<BookEntry>();
    }
}
