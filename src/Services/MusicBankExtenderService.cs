using System.Text;
using System.Text.RegularExpressions;

namespace SoundFactory.Services;

/// <summary>
/// A game's music bank: its id, plus HIRC object bodies cloned from the game's own
/// Play_MUS_ID routing so new slots share the game's object layout. Without templates a
/// built-in layout is written.
/// </summary>
public class GameProfile
{
    public string GameId { get; set; } = "";
    public string MusicPckPath { get; set; } = "";
    public uint BankVersion { get; set; } = 140;
    public uint TemplateBankId { get; set; }
    public byte[]? SoundTemplate { get; set; }
    public byte[]? LoopSoundTemplate { get; set; }
    public byte[]? ActionTemplate { get; set; }
    public bool WideEventCount { get; set; }
}

public class MusicBankInfo
{
    public int HircObjectCount { get; set; }
    public int ExistingCustomMusicSlots { get; set; }
}

public class SyncResult
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public int PcksSynced { get; set; }
    public int TotalSlotsNeeded { get; set; }
    public int CustomObjectsAdded { get; set; }
    public int FinalHircCount { get; set; }
    public int VanillaSkipped { get; set; }
    public List<string> PckDetailLines { get; } = new();
}

/// <summary>
/// Gives custom music slots their routing in the soundbank embedded in music.pck: per slot
/// Sound1 + Sound2 (ids MusicId + 1,077,997,000 / + 1,078,997,000, both playing the slot's
/// FileId), a Play action for each, and the events Play_MUS_ID_{id} and Play_MUS_ID_{id}_LOOP.
/// Banks are read little-endian with 1-byte HIRC object types, as MusicBankParser reads them.
/// </summary>
public class MusicBankExtenderService
{
    public const uint Sound1Base = 1_077_997_000;
    public const uint Sound2Base = 1_078_997_000;
    internal const string NoBankMessage = "no embedded soundbank with a HIRC section";

    private GameProfile _profile = new();
    private GameProfile? _learned;
    private string _lastPath = "";

    public void SetProfile(GameProfile profile) => _profile = profile;

    /// <summary>Game id from the path (e.g. ".../WWE 2K24/..." gives WWE2K24); templates are read from the bank when first needed.</summary>
    public static GameProfile DetectGameProfile(string musicPck)
    {
        var m = Regex.Match(Path.GetFullPath(musicPck), @"WWE[\s_]?2K(\d{2})", RegexOptions.IgnoreCase);
        return new GameProfile { GameId = m.Success ? $"WWE2K{m.Groups[1].Value}" : "", MusicPckPath = musicPck };
    }

    /// <summary>Profile learned from the bank the last ParseMusicPck read.</summary>
    public GameProfile ReverseEngineerGameProfile()
    {
        var profile = _learned ?? new GameProfile();
        profile.GameId = DetectGameProfile(_lastPath).GameId;
        profile.MusicPckPath = _lastPath;
        return profile;
    }

    /// <summary>Null when the file holds no soundbank with a HIRC section.</summary>
    public MusicBankInfo? ParseMusicPck(string musicPck)
    {
        var pb = ReadPckBank(musicPck);
        if (pb == null) return null;
        _lastPath = musicPck;
        _learned = Learn(pb.Bank);
        return new MusicBankInfo { HircObjectCount = pb.Bank.Objects.Count, ExistingCustomMusicSlots = OurSlots(pb.Bank).Count() };
    }

    /// <summary>Music PCKs beside music.pck that hold entries (not music.pck, music_NNN.pck or *.vanilla.pck).</summary>
    public static List<string> DiscoverMusicPcks(string dir)
    {
        var svc = new CustomMusicPckService();
        return Directory.GetFiles(dir, "*.pck")
            .Where(f =>
            {
                var name = Path.GetFileName(f).ToLowerInvariant();
                return name.Contains("music") && name != "music.pck" && !name.EndsWith(".vanilla.pck")
                    && !Regex.IsMatch(name, @"^music_\d+\.pck$");
            })
            .Where(f => svc.ParsePck(f)?.Entries.Count > 0)
            .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public SyncResult SyncAllPcksInDirectory(string musicPckPath, Dictionary<uint, int> fileIdToIndex)
        => SyncToCustomPcks(musicPckPath, DiscoverMusicPcks(Path.GetDirectoryName(Path.GetFullPath(musicPckPath))!), fileIdToIndex);

    /// <summary>
    /// Routes every slot of the given PCKs through music.pck's bank. A slot's MusicId comes from
    /// the PCK, else from fileIdToIndex, else (a legacy-band FileId, as the page shows it) from
    /// the legacy formula; the first PCK to use a MusicId keeps it. A slot whose Play event
    /// already exists and is not ours is the game's own and is skipped.
    /// </summary>
    public SyncResult SyncToCustomPcks(string musicPck, List<string> pcks, Dictionary<uint, int> fileIdToIndex)
    {
        var result = new SyncResult();
        try
        {
            var pb = ReadPckBank(musicPck) ?? throw new InvalidDataException($"{Path.GetFileName(musicPck)} has {NoBankMessage}");
            var slots = new List<(int MusicId, uint FileId)>();
            var seen = new HashSet<int>();
            var svc = new CustomMusicPckService();
            foreach (var path in pcks)
            {
                var pck = svc.ParsePck(path);
                if (pck == null) { result.PckDetailLines.Add($"{Path.GetFileName(path)}: could not be read"); continue; }
                int count = 0;
                foreach (var e in pck.Entries)
                {
                    int id = e.MusicId >= 0 ? e.MusicId : fileIdToIndex.TryGetValue(e.FileId, out var m) ? m
                        : CustomMusicPckService.IsLegacyFileId(e.FileId) ? CustomMusicPckService.FileIdToMusicId(e.FileId, pck.LegacyOffset) : -1;
                    if (id >= 0 && seen.Add(id)) { slots.Add((id, e.FileId)); count++; }
                }
                result.PcksSynced++;
                result.PckDetailLines.Add($"{Path.GetFileName(path)}: {count} slots");
            }
            result.TotalSlotsNeeded = slots.Count;
            result.CustomObjectsAdded = 6 * AddRouting(pb.Bank, slots, out int vanilla);
            result.VanillaSkipped = vanilla;
            WritePckBank(musicPck, pb);
            result.FinalHircCount = pb.Bank.Objects.Count;
            result.Success = true;
        }
        catch (Exception ex)
        {
            result.Error = ex.Message;
        }
        return result;
    }

    /// <summary>Adds routing for the next addSlots MusicIds after the highest custom slot (from 3000, legacy FileIds).</summary>
    public bool ExtendMusicPck(string musicPck, int addSlots, out string? error)
    {
        error = null;
        try
        {
            var pb = ReadPckBank(musicPck);
            if (pb == null) { error = $"{Path.GetFileName(musicPck)} has {NoBankMessage}"; return false; }
            int next = OurSlots(pb.Bank).DefaultIfEmpty(CustomMusicPckService.MUSIC_ID_OFFSET - 1).Max() + 1;
            AddRouting(pb.Bank, LegacySlots(next, addSlots), out _);
            WritePckBank(musicPck, pb);
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>Writes a PCK holding only a bank that routes MusicIds 3000.. with legacy FileIds.</summary>
    public bool CreateStandaloneBank(int slots, string outPath, out string? error)
    {
        error = null;
        try
        {
            var profile = Templates(null);
            var bank = Bank.Create(MusicBankParser.Fnv1Hash(Path.GetFileNameWithoutExtension(outPath)), profile.BankVersion);
            AddRouting(bank, LegacySlots(CustomMusicPckService.MUSIC_ID_OFFSET, slots), out _);
            WritePck(outPath, bank.ToBytes(), bank.Id, []);
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>Rewrites a custom music PCK with a bank routing all of its slots embedded.</summary>
    internal bool EmbedBank(string pckPath, out string? error)
    {
        error = null;
        var svc = new CustomMusicPckService();
        var pck = svc.ParsePck(pckPath);
        if (pck == null) { error = "Failed to parse PCK file"; return false; }
        var bank = Bank.Create(MusicBankParser.Fnv1Hash(Path.GetFileNameWithoutExtension(pckPath)), Templates(null).BankVersion);
        AddRouting(bank, pck.Entries.Where(e => e.MusicId >= 0).Select(e => (e.MusicId, e.FileId)).ToList(), out _);
        var stm = pck.Entries.Select(e => (e.FileId, svc.ExtractSlotAudio(pck, e.Index) ?? [])).ToList();
        WritePck(pckPath, bank.ToBytes(), bank.Id, stm);
        return true;
    }

    private static List<(int MusicId, uint FileId)> LegacySlots(int first, int count)
        => Enumerable.Range(first, count).Select(id => (id, CustomMusicPckService.MusicIdToFileId(id))).ToList();

    // ── Routing objects ───────────────────────────────────────────────

    internal static uint PlayEventId(int musicId, bool loop = false)
        => MusicBankParser.Fnv1Hash(loop ? $"Play_MUS_ID_{musicId}_LOOP" : $"Play_MUS_ID_{musicId}");
    private static uint ActionId(int musicId, bool loop)
        => MusicBankParser.Fnv1Hash(loop ? $"Action_Play_MUS_ID_{musicId}_LOOP" : $"Action_Play_MUS_ID_{musicId}");
    private static uint SoundId(int musicId, bool loop) => (uint)musicId + (loop ? Sound2Base : Sound1Base);

    private static uint U32(byte[] b, int at) => BitConverter.ToUInt32(b, at);
    private static void Put(byte[] b, int at, uint v) => BitConverter.TryWriteBytes(b.AsSpan(at), v);

    /// <summary>MusicIds routed by this service: Play actions with our id aimed at a Sound1 id.</summary>
    private static IEnumerable<int> OurSlots(Bank bank)
        => bank.Objects.Where(o => o.Type == 3 && o.Body.Length >= 10)
            .Select(o => (o.Body, Target: U32(o.Body, 6)))
            .Where(a => a.Target >= Sound1Base && a.Target < Sound2Base && U32(a.Body, 0) == ActionId((int)(a.Target - Sound1Base), false))
            .Select(a => (int)(a.Target - Sound1Base));

    /// <summary>Adds the six objects of each slot (replacing ours already there); returns how many slots were routed.</summary>
    internal int AddRouting(Bank bank, IReadOnlyCollection<(int MusicId, uint FileId)> slots, out int vanillaSkipped)
    {
        var profile = Templates(bank);
        var events = new Dictionary<uint, byte[]>();
        foreach (var o in bank.Objects)
            if (o.Type == 4 && o.Body.Length >= 4) events[U32(o.Body, 0)] = o.Body;
        var routed = slots.Where(s => !events.TryGetValue(PlayEventId(s.MusicId), out var ev)
            || ev.Length < 8 || U32(ev, ev.Length - 4) == ActionId(s.MusicId, false)).ToList();
        vanillaSkipped = slots.Count - routed.Count;

        var ids = new HashSet<uint>(routed.SelectMany(s => new[] { false, true }
            .SelectMany(loop => new[] { SoundId(s.MusicId, loop), ActionId(s.MusicId, loop), PlayEventId(s.MusicId, loop) })));
        bank.Objects.RemoveAll(o => o.Body.Length >= 4 && ids.Contains(U32(o.Body, 0)));
        foreach (var s in routed)
            bank.Objects.AddRange(SlotObjects(s.MusicId, s.FileId, bank.Id, profile));
        return routed.Count;
    }

    private static IEnumerable<(byte Type, byte[] Body)> SlotObjects(int musicId, uint fileId, uint bankId, GameProfile p)
    {
        var loops = new[] { false, true };
        foreach (var loop in loops)
        {
            var sound = (byte[])((loop ? p.LoopSoundTemplate : null) ?? p.SoundTemplate ?? DefaultSound()).Clone();
            Put(sound, 0, SoundId(musicId, loop));
            Put(sound, 9, fileId);
            yield return (2, sound);
        }
        foreach (var loop in loops)
        {
            var action = (byte[])(p.ActionTemplate ?? DefaultAction(bankId)).Clone();
            Put(action, 0, ActionId(musicId, loop));
            Put(action, 6, SoundId(musicId, loop));
            // A Play action names the bank holding its target.
            for (int i = 10; p.ActionTemplate != null && p.TemplateBankId != bankId && i + 4 <= action.Length; i++)
                if (U32(action, i) == p.TemplateBankId) Put(action, i, bankId);
            yield return (3, action);
        }
        foreach (var loop in loops)
        {
            var ev = new byte[p.WideEventCount ? 12 : 9];
            Put(ev, 0, PlayEventId(musicId, loop));
            ev[4] = 1;
            Put(ev, ev.Length - 4, ActionId(musicId, loop));
            yield return (4, ev);
        }
    }

    /// <summary>
    /// Built-in Sound layout: Vorbis source streamed from the package, no effects or
    /// properties, output to the Master Audio Bus.
    /// </summary>
    private static byte[] DefaultSound()
    {
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        w.Write(0u); w.Write(BnkHircPatcher.PluginId_Vorbis); w.Write((byte)1);  // id, plugin, streamed
        w.Write(0u); w.Write(0u); w.Write((byte)0);                              // source id, in-memory size, bits
        w.Write(new byte[5]);                                                     // fx / metadata / attachment overrides
        w.Write(MusicBankParser.Fnv1Hash("Master Audio Bus")); w.Write(0u);       // output bus, parent
        w.Write(new byte[5]);                                                     // flags, props, ranged props, positioning, aux
        w.Write(0u);                                                              // reflections aux bus
        w.Write(new byte[2]); w.Write((ushort)0); w.Write(new byte[2]);           // advanced settings
        w.Write(new byte[2]); w.Write((ushort)0);                                 // states, RTPCs
        return ms.ToArray();
    }

    private static byte[] DefaultAction(uint bankId)
    {
        var a = new byte[18];
        a[4] = 0x03; a[5] = 0x04;      // 0x0403 = Play
        a[13] = 4;                     // linear fade curve
        Put(a, 14, bankId);
        return a;
    }

    /// <summary>The profile's templates, else ones learned from the given bank or the profile's music.pck.</summary>
    private GameProfile Templates(Bank? bank)
    {
        if (_profile.SoundTemplate != null) return _profile;
        if (bank == null && File.Exists(_profile.MusicPckPath)) bank = ReadPckBank(_profile.MusicPckPath)?.Bank;
        var learned = bank != null ? Learn(bank) : null;
        if (learned == null) return _profile;
        learned.GameId = _profile.GameId;
        learned.MusicPckPath = _profile.MusicPckPath;
        return _profile = learned;
    }

    /// <summary>Finds a game Play_MUS_ID_N event → Play action → Sound chain and keeps its objects as templates.</summary>
    private static GameProfile? Learn(Bank bank)
    {
        var byId = new Dictionary<uint, (byte Type, byte[] Body)>();
        foreach (var o in bank.Objects)
            if (o.Body.Length >= 4) byId.TryAdd(U32(o.Body, 0), o);
        var musicIds = new Dictionary<uint, int>();
        for (int n = 0; n <= 100_000; n++) musicIds.TryAdd(PlayEventId(n), n);

        (byte[] Action, byte[] Sound, bool Wide)? Chain(uint eventId, int n, bool loop)
        {
            if (!byId.TryGetValue(eventId, out var ev) || ev.Type != 4 || ev.Body.Length < 9) return null;
            bool wide = ev.Body.Length >= 12 && ev.Body.Length == 8 + 4 * U32(ev.Body, 4);
            if (!byId.TryGetValue(U32(ev.Body, wide ? 8 : 5), out var act) || act.Type != 3 || act.Body.Length < 10
                || act.Body[4] != 0x03 || act.Body[5] != 0x04) return null;
            uint target = U32(act.Body, 6);
            if (target == SoundId(n, loop) || !byId.TryGetValue(target, out var snd) || snd.Type != 2 || snd.Body.Length < 13) return null;
            return (act.Body, snd.Body, wide);
        }

        foreach (var o in bank.Objects)
        {
            if (o.Type != 4 || o.Body.Length < 4 || !musicIds.TryGetValue(U32(o.Body, 0), out int n)) continue;
            if (Chain(U32(o.Body, 0), n, false) is not { } play) continue;
            return new GameProfile
            {
                BankVersion = bank.Version,
                TemplateBankId = bank.Id,
                SoundTemplate = play.Sound,
                LoopSoundTemplate = Chain(PlayEventId(n, true), n, true)?.Sound,
                ActionTemplate = play.Action,
                WideEventCount = play.Wide
            };
        }
        return null;
    }

    // ── Banks and packages ────────────────────────────────────────────

    /// <summary>A soundbank as its chunks, with the HIRC chunk held as objects.</summary>
    internal sealed class Bank
    {
        public List<(string Tag, byte[] Body)> Chunks { get; } = new();
        public List<(byte Type, byte[] Body)> Objects { get; } = new();
        public uint Version => U32(Chunks[0].Body, 0);
        public uint Id => U32(Chunks[0].Body, 4);

        public static Bank Create(uint bankId, uint version)
        {
            var bkhd = new byte[20];
            Put(bkhd, 0, version);
            Put(bkhd, 4, bankId);
            var bank = new Bank();
            bank.Chunks.Add(("BKHD", bkhd));
            bank.Chunks.Add(("HIRC", []));
            return bank;
        }

        /// <summary>Null unless the data starts with BKHD and holds a HIRC chunk.</summary>
        public static Bank? Parse(byte[] data)
        {
            var bank = new Bank();
            bool hasHirc = false;
            for (int pos = 0; pos + 8 <= data.Length;)
            {
                string tag = Encoding.ASCII.GetString(data, pos, 4);
                int size = BitConverter.ToInt32(data, pos + 4);
                if (size < 0 || pos + 8L + size > data.Length) return null;
                var body = data.AsSpan(pos + 8, size).ToArray();
                if (tag == "HIRC" && size >= 4)
                {
                    hasHirc = true;
                    int p = 4;
                    for (uint i = 0, n = U32(body, 0); i < n && p + 5 <= size; i++)
                    {
                        int len = BitConverter.ToInt32(body, p + 1);
                        if (len < 0 || p + 5 + len > size) return null;
                        bank.Objects.Add((body[p], body.AsSpan(p + 5, len).ToArray()));
                        p += 5 + len;
                    }
                }
                bank.Chunks.Add((tag, body));
                pos += 8 + size;
            }
            return hasHirc && bank.Chunks[0].Tag == "BKHD" && bank.Chunks[0].Body.Length >= 8 ? bank : null;
        }

        public byte[] ToBytes()
        {
            using var ms = new MemoryStream();
            using var w = new BinaryWriter(ms);
            foreach (var (tag, body) in Chunks)
            {
                w.Write(Encoding.ASCII.GetBytes(tag));
                if (tag != "HIRC") { w.Write(body.Length); w.Write(body); continue; }
                w.Write(4 + Objects.Sum(o => 5 + o.Body.Length));
                w.Write(Objects.Count);
                foreach (var (type, b) in Objects) { w.Write(type); w.Write(b.Length); w.Write(b); }
            }
            return ms.ToArray();
        }
    }

    /// <summary>A bank found through an AKPK soundbank LUT entry.</summary>
    internal sealed record PckBank(long EntryPos, uint BlockSize, long Offset, int Size, Bank Bank);

    /// <summary>The first soundbank in the package's soundbank LUT that holds a HIRC chunk.</summary>
    internal static PckBank? ReadPckBank(string path)
    {
        if (!File.Exists(path)) return null;
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var r = new BinaryReader(fs);
        try
        {
            if (fs.Length < 32 || r.ReadUInt32() != 0x4B504B41) return null;   // "AKPK"
            fs.Seek(12, SeekOrigin.Begin);
            uint langMapSize = r.ReadUInt32(), banksLutSize = r.ReadUInt32();
            if (banksLutSize < 4) return null;
            long lut = 28 + langMapSize;
            fs.Seek(lut, SeekOrigin.Begin);
            uint count = Math.Min(r.ReadUInt32(), (banksLutSize - 4) / 20);
            for (int i = 0; i < count; i++)
            {
                long entry = lut + 4 + i * 20L;
                fs.Seek(entry + 4, SeekOrigin.Begin);
                uint blockSize = Math.Max(r.ReadUInt32(), 1u), size = r.ReadUInt32();
                long offset = (long)r.ReadUInt32() * blockSize;
                if (offset + size > fs.Length) continue;
                fs.Seek(offset, SeekOrigin.Begin);
                var bank = Bank.Parse(r.ReadBytes((int)size));
                if (bank != null) return new PckBank(entry, blockSize, offset, (int)size, bank);
            }
        }
        catch (EndOfStreamException) { }
        return null;
    }

    /// <summary>
    /// Writes the bank back: in place when it is the last data in the file, else appended at the
    /// end with the old copy zeroed (the rest of the package is left as it is). Only its LUT
    /// entry's size and start change.
    /// </summary>
    internal static void WritePckBank(string path, PckBank pb)
    {
        var data = pb.Bank.ToBytes();
        using var fs = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
        long bs = pb.BlockSize;
        long offset = fs.Length <= Align(pb.Offset + pb.Size, bs) ? pb.Offset : Align(fs.Length, bs);
        if (offset != pb.Offset)
        {
            fs.Seek(pb.Offset, SeekOrigin.Begin);
            fs.Write(new byte[pb.Size]);
        }
        fs.SetLength(offset);
        fs.Seek(offset, SeekOrigin.Begin);
        fs.Write(data);
        fs.Seek(pb.EntryPos + 8, SeekOrigin.Begin);
        fs.Write(BitConverter.GetBytes((uint)data.Length));
        fs.Write(BitConverter.GetBytes((uint)(offset / bs)));
    }

    /// <summary>A new AKPK: one bank (16-byte blocks) and streamed files (4096-byte blocks, sorted by id).</summary>
    private static void WritePck(string path, byte[] bank, uint bankId, List<(uint Id, byte[] Data)> stm)
    {
        const uint bankBlock = 16, stmBlock = CustomMusicPckService.BLOCK_SIZE;
        stm = stm.OrderBy(s => s.Id).ToList();
        uint langMapSize = 20, banksLutSize = 24, stmLutSize = (uint)(4 + stm.Count * CustomMusicPckService.STM_ENTRY_SIZE), externalLutSize = 4;
        uint headerSize = 20 + langMapSize + banksLutSize + stmLutSize + externalLutSize;
        long bankOffset = Align(8 + headerSize, bankBlock);
        long next = Align(bankOffset + bank.Length, stmBlock);

        using var fs = new FileStream(path, FileMode.Create, FileAccess.Write);
        using var w = new BinaryWriter(fs);
        w.Write(Encoding.ASCII.GetBytes("AKPK"));
        foreach (var v in new[] { headerSize, 1u, langMapSize, banksLutSize, stmLutSize, externalLutSize }) w.Write(v);
        w.Write(1u); w.Write(12u); w.Write(0u); w.Write(Encoding.Unicode.GetBytes("sfx\0"));
        w.Write(1u);
        foreach (var v in new[] { bankId, bankBlock, (uint)bank.Length, (uint)(bankOffset / bankBlock), 0u }) w.Write(v);
        w.Write((uint)stm.Count);
        var offsets = new List<long>();
        foreach (var (id, data) in stm)
        {
            offsets.Add(next);
            foreach (var v in new[] { id, stmBlock, (uint)data.Length, (uint)(next / stmBlock), 0u }) w.Write(v);
            next = Align(next + Math.Max(data.Length, 1), stmBlock);
        }
        w.Write(0u);
        fs.Seek(bankOffset, SeekOrigin.Begin);
        w.Write(bank);
        for (int i = 0; i < stm.Count; i++)
        {
            fs.Seek(offsets[i], SeekOrigin.Begin);
            w.Write(stm[i].Data);
        }
        fs.SetLength(Math.Max(fs.Length, next));
    }

    private static long Align(long value, long block) => (value + block - 1) / block * block;
}
