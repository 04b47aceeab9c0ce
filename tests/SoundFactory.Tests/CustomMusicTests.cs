/*
 * Tests the custom music PCK editor and the music-bank jobs against small files built on the spot.
 * GameMusicPck writes a minimal AKPK by hand: a bank with one Sound, one Play action and one
 * event, plus one streamed WEM. Wem makes RIFF/WAVE byte arrays whose last byte marks which
 * payload is which. Most tests create a custom PCK with CustomMusicPckService, change it through
 * the service or the page view model, then parse it again. They compare music and file IDs, routes
 * read by MusicBankParser, or the extracted WEM bytes.
 */
using System.Text;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using SoundFactory.Services;
using SoundFactory.Views;
using Xunit;

namespace SoundFactory.Tests;

/// <summary>
/// Custom music page and the main window's music-pack jobs, through the services they call.
/// The game's music.pck is made here: an AKPK whose soundbank routes Play_MUS_ID_7 → action →
/// Sound (file 555, with a recognisable 8-byte tail), followed by that streamed WEM.
/// </summary>
public class CustomMusicTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("sf_cmm_").FullName;
    /// <summary>
    /// One service instance serves every test in the instance, while each test creates its own
    /// files.
    /// </summary>
    readonly CustomMusicPckService _pck = new();

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// These eight 0xEE bytes end the game's Sound object. Counting them in a rewritten PCK shows
    /// how many Sounds were copied from it.
    /// </summary>
    static readonly byte[] SoundTail = Enumerable.Repeat((byte)0xEE, 8).ToArray();

    /// <summary>
    /// Writes into this test's temp folder; the static overload takes any root.
    /// </summary>
    string GameMusicPck(string subDir = "") => GameMusicPck(_dir, subDir);

    /// <summary>A game music.pck: one bank routing Play_MUS_ID_7 to file 555, and that WEM.</summary>
    internal static string GameMusicPck(string root, string subDir)
    {
        // The Sound body is 13 zero bytes with id 111 at offset 0 and source file 555 at offset 9,
        // followed by the 8-byte tail.
        var sound = new byte[13].Concat(SoundTail).ToArray();
        BitConverter.TryWriteBytes(sound.AsSpan(0), 111u);
        BitConverter.TryWriteBytes(sound.AsSpan(9), 555u);
        // Action 222, of the Play type, targets Sound 111. Offset 14 holds 99, the same value BKHD
        // writes after the version.
        var action = new byte[18];
        BitConverter.TryWriteBytes(action.AsSpan(0), 222u);
        action[4] = 3; action[5] = 4;                                  // Play
        BitConverter.TryWriteBytes(action.AsSpan(6), 111u);
        BitConverter.TryWriteBytes(action.AsSpan(14), 99u);
        // The event holds the FNV-1 hash of Play_MUS_ID_7, a count of one action, then action id
        // 222.
        var ev = new byte[9];
        BitConverter.TryWriteBytes(ev.AsSpan(0), MusicBankParser.Fnv1Hash("Play_MUS_ID_7"));
        ev[4] = 1;
        BitConverter.TryWriteBytes(ev.AsSpan(5), 222u);

        // The HIRC payload is the object count 3, then for each object its type byte (2 Sound, 3
        // Action, 4 Event), body length and body.
        var hirc = new MemoryStream();
        var h = new BinaryWriter(hirc);
        h.Write(3);
        foreach (var (type, body) in new[] { ((byte)2, sound), ((byte)3, action), ((byte)4, ev) })
        { h.Write(type); h.Write(body.Length); h.Write(body); }
        var bank = new MemoryStream();
        var b = new BinaryWriter(bank);
        // The 8-byte BKHD body carries version 134 and 99. HIRC follows, with the payload above.
        b.Write("BKHD"u8.ToArray()); b.Write(8); b.Write(134u); b.Write(99u);
        b.Write("HIRC"u8.ToArray()); b.Write((int)hirc.Length); b.Write(hirc.ToArray());

        var pck = new MemoryStream();
        var w = new BinaryWriter(pck);
        // The AKPK header values are followed by a one-entry language map naming sfx in UTF-16.
        w.Write("AKPK"u8.ToArray());
        foreach (var v in new uint[] { 92, 1, 20, 24, 24, 4 }) w.Write(v);
        w.Write(1u); w.Write(12u); w.Write(0u); w.Write(Encoding.Unicode.GetBytes("sfx\0"));
        // The bank table entry has id 99, block size 16, the bank length and start block 4096 / 16
        // = 256, so 256 × 16 puts the bank at 4096.
        foreach (var v in new uint[] { 1, 99, 16, (uint)bank.Length, 4096 / 16, 0 }) w.Write(v);   // bank at 4096
        // The WEM table entry has id 555, block size 4096, size 300 and start block 2, so 2 × 4096
        // gives 8192.
        foreach (var v in new uint[] { 1, 555, 4096, 300, 2, 0, 0 }) w.Write(v);                  // WEM at 8192
        // Setting Position past the end makes the next write extend the stream with zeros, so both
        // blocks land at their offsets with zero padding between.
        pck.Position = 4096; w.Write(bank.ToArray());
        // The WEM is RIFF plus 296 zero bytes, 300 bytes in all as its table entry states.
        pck.Position = 8192; w.Write("RIFF"u8.ToArray()); w.Write(new byte[296]);

        var dir = Directory.CreateDirectory(Path.Combine(root, subDir)).FullName;
        var path = Path.Combine(dir, "music.pck");
        File.WriteAllBytes(path, pck.ToArray());
        return path;
    }

    /// <summary>
    /// Only the RIFF and WAVE tags and the final mark byte are set. The mark makes WEMs of equal
    /// size compare unequal.
    /// </summary>
    static byte[] Wem(int size, byte mark)
    {
        var wem = new byte[size];
        "RIFF"u8.ToArray().CopyTo(wem, 0);
        "WAVE"u8.ToArray().CopyTo(wem, 8);
        wem[size - 1] = mark;
        return wem;
    }

    /// <summary>
    /// Counts occurrences of pattern, overlapping ones included, by searching again from one byte
    /// after each hit. The is var j test turns a miss into -1, which ends the loop.
    /// </summary>
    static int Count(byte[] data, byte[] pattern)
    {
        int n = 0;
        for (int i = data.AsSpan().IndexOf(pattern); i >= 0; i = data.AsSpan(i + 1).IndexOf(pattern) is var j && j >= 0 ? i + 1 + j : -1) n++;
        return n;
    }

    [Fact]
    public void CreatePck_ThreeSlots_WemInjectedIntoSlot2ReadsBack()
    {
        var path = Path.Combine(_dir, "Custom_Music.pck");
        // Three slots from music ID 3000, all placeholders at first.
        Assert.True(_pck.CreateNewPck(path, 3, 3000, out _));
        var wem = Wem(5000, 0x42);                      // larger than a placeholder's block: rebuilds

        Assert.True(_pck.ReplaceSlotAudio(path, 2, wem, out var error, out _), error);

        var pck = _pck.ParsePck(path)!;
        Assert.Equal(new[] { 3000, 3001, 3002 }, pck.Entries.Select(e => e.MusicId));
        // Only slot 2 stops being a placeholder, and its extracted bytes must equal the injected
        // WEM exactly.
        Assert.Equal(new[] { true, true, false }, pck.Entries.Select(e => e.IsPlaceholder));
        Assert.Equal(wem, _pck.ExtractSlotAudio(pck, 2));
    }

    [Fact]
    public void ChangeId_WritesTheNewFileIdSorted_AndRefusesAnIdInUse()
    {
        var path = Path.Combine(_dir, "Custom_Music.pck");
        _pck.CreateNewPck(path, 3, 3000, out _);

        // 3002 belongs to slot 2, so moving slot 0 there is refused with the message checked
        // below.
        Assert.False(_pck.ChangeSlotMusicId(path, 0, 3002, out var error));
        Assert.True(_pck.ChangeSlotMusicId(path, 0, 3010, out _));

        var ids = _pck.ParsePck(path)!.Entries.Select(e => e.FileId).ToList();
        // Entries come back ordered by file ID, so the slot moved to 3010 is now last while the
        // other two keep their file IDs.
        Assert.Equal(new[] { 1_080_000_001u, 1_080_000_002u, CustomMusicPckService.MusicIdToFileId(3010) }, ids);
        Assert.Equal(new[] { 3001, 3002, 3010 }, _pck.ParsePck(path)!.Entries.Select(e => e.MusicId)); // the lowest slot moved up
        Assert.Equal("Music ID 3002 is already used by slot index 2", error);
    }

    [Fact]
    public void LinkMusicPck_ReadsTheBank_LearnsTheGameAndRejectsAFileWithoutOne()
    {
        // The PCK is placed in a folder named WWE 2K24, and the learned profile is expected to
        // report WWE2K24.
        var music = GameMusicPck("WWE 2K24");
        var extender = new MusicBankExtenderService();

        var info = extender.ParseMusicPck(music);
        var profile = extender.ReverseEngineerGameProfile();

        // The three hand-built HIRC objects, and no custom slots yet.
        Assert.Equal((3, 0), (info!.HircObjectCount, info.ExistingCustomMusicSlots));
        Assert.Equal("WWE2K24", profile.GameId);
        Assert.Equal(134u, profile.BankVersion);
        // A custom PCK holds no soundbank, so ParseMusicPck must give null for it.
        Assert.Null(extender.ParseMusicPck(CreateCustomPck("Custom_Music.pck")));
    }

    /// <summary>
    /// Creates a custom PCK of placeholder slots starting at music ID 3000.
    /// </summary>
    string CreateCustomPck(string name, int slots = 3)
    {
        var path = Path.Combine(_dir, name);
        _pck.CreateNewPck(path, slots, 3000, out _);
        return path;
    }

    [Fact]
    public void DiscoverMusicPcks_TakesOnlyCustomMusicPcksWithEntries()
    {
        GameMusicPck();
        CreateCustomPck("Custom_Music.pck");
        CreateCustomPck("Entrance_Music.pck");
        CreateCustomPck("music_1234567890.pck");
        CreateCustomPck("Custom_Music.vanilla.pck");
        CreateCustomPck("sfx_common.pck");
        // A standalone bank PCK with the _bnk suffix, also expected to be left out.
        new MusicBankExtenderService().CreateStandaloneBank(2, Path.Combine(_dir, "Custom_Music_bnk.pck"), out _);

        var found = MusicBankExtenderService.DiscoverMusicPcks(_dir).Select(Path.GetFileName);

        // Of the seven .pck files only these two are picked up. The game's music.pck, the numbered
        // music_ file, the .vanilla name, sfx_common and the _bnk bank are skipped.
        Assert.Equal(new[] { "Custom_Music.pck", "Entrance_Music.pck" }, found);
    }

    [Fact]
    public void SyncMusicPck_RoutesEveryCustomSlotWithTheGamesLayout_AndKeepsTheRest()
    {
        var music = GameMusicPck();
        CreateCustomPck("Custom_Music.pck");
        var extender = new MusicBankExtenderService();

        // The sync runs twice to check that a second pass adds nothing on top of the first.
        var first = extender.SyncAllPcksInDirectory(music, new());
        var again = extender.SyncAllPcksInDirectory(music, new());

        Assert.True(first.Success, first.Error);
        // One custom PCK with 3 slots gets 18 new objects, 6 per slot, so the bank ends with 3 +
        // 18 = 21. The repeat run also ends at 21.
        Assert.Equal((1, 3, 18, 21), (first.PcksSynced, first.TotalSlotsNeeded, first.CustomObjectsAdded, first.FinalHircCount));
        Assert.Equal(21, again.FinalHircCount);
        var map = new MusicBankParser().Parse(music);
        // The game's own route for ID 7 is untouched, and slot 3002 both plays and loops its own
        // file.
        Assert.Equal(555u, map[7].PlayFileId);
        Assert.Equal(1_080_000_002u, map[3002].PlayFileId);
        Assert.Equal(1_080_000_002u, map[3002].LoopFileId);
        var bytes = File.ReadAllBytes(music);
        // The original Sound plus six new ones carry the tail, so the new Sounds were copied from
        // the game's.
        Assert.Equal(1 + 6, Count(bytes, SoundTail));          // the new Sounds are clones of the game's
        // Offset 8192 must still begin with the WEM's RIFF tag, so the grown bank did not
        // overwrite it.
        Assert.Equal("RIFF", Encoding.ASCII.GetString(bytes, 8192, 4));   // the bank moved past the WEM
        // Parsing the PCK again finds the three custom slots.
        Assert.Equal(3, extender.ParseMusicPck(music)!.ExistingCustomMusicSlots);
    }

    [Fact]
    public async Task PageSync_AfterTheAddSlotButton_StillRoutesTheLegacySlotsThePageShows()
    {
        var music = GameMusicPck();
        var path = CreateCustomPck("Custom_Music.pck");
        // what the page's ＋ (AddSingleSlot) writes; its sidecar makes ParsePck leave 3000-3002 unresolved
        Assert.True(_pck.AddSlotWithAudio(path, Wem(3000, 0x33), 3005, CustomMusicPckService.MusicIdToFileId(3005), out _));
        // The view model gets a null first argument and is pointed at the game music.pck, as the
        // page is when one is linked.
        using var page = new CustomMusicWindowViewModel(null!, sharedMusicPckPath: music);

        await page.SyncMusicPckCommand.ExecuteAsync(null);

        Assert.StartsWith("✓ Sync complete!", page.StatusText);
        // The sync must route the 3005 slot and the three earlier slots, alongside the game's ID
        // 7.
        Assert.Equal(new[] { 7, 3000, 3001, 3002, 3005 }, new MusicBankParser().Parse(music).Keys.Order());
    }

    [Fact]
    public async Task PageCompleteRebuild_WithoutTheLinkedGamesVanillaBase_LeavesMusicPckAlone()
    {
        var music = GameMusicPck("WWE 2K24");
        var before = File.ReadAllBytes(music);
        // A vanilla base exists only for WWE2K25, in the app's own data folder, while the linked
        // PCK sits under WWE 2K24.
        var otherGame = Path.Combine(AppContext.BaseDirectory, "Data", "Games", "WWE2K25", "music.pck");
        Directory.CreateDirectory(Path.GetDirectoryName(otherGame)!);
        File.WriteAllText(otherGame, "WWE2K25 vanilla");
        try
        {
            using var page = new CustomMusicWindowViewModel(null!, sharedMusicPckPath: music) { CompleteRebuild = true };

            await page.SyncMusicPckCommand.ExecuteAsync(null);

            // With no base for the linked game, a complete rebuild must leave music.pck unchanged
            // byte for byte and report no backup.
            Assert.Equal(before, File.ReadAllBytes(music));
            Assert.False(page.HasVanillaBackup);
        }
        finally
        {
            // This file lives outside the temp folder, so it is removed here whatever the outcome.
            File.Delete(otherGame);
        }
    }

    [Fact]
    public void ParseAgain_AFileWithoutHirc_ForgetsThePreviousFilesMappings()
    {
        var parser = new MusicBankParser();
        parser.Parse(GameMusicPck());
        // After the game PCK is parsed, file 555 maps to music index 7.
        Assert.Equal(7, parser.GetFileIdToIndexMap()[555]);

        parser.Parse(CreateCustomPck("Custom_Music.pck"));

        // A custom PCK has no HIRC, and parsing it must clear the map instead of keeping the old
        // entries.
        Assert.Empty(parser.GetFileIdToIndexMap());
    }

    [Fact]
    public void AddSlots_KeepsTheAudioAndAppendsPlaceholdersAfterTheLastId()
    {
        var path = CreateCustomPck("Custom_Music.pck");
        var wem = Wem(5000, 0x44);
        _pck.ReplaceSlotAudio(path, 2, wem, out _, out _);

        // Two placeholders are appended after 3002, and slot 2's 5000-byte WEM must survive the
        // rewrite.
        Assert.True(_pck.ExtendPck(path, 2, out var error), error);

        var pck = _pck.ParsePck(path)!;
        Assert.Equal(new[] { 3000, 3001, 3002, 3003, 3004 }, pck.Entries.Select(e => e.MusicId));
        Assert.Equal(wem, _pck.ExtractSlotAudio(pck, 2));
    }

    [Fact]
    public void BulkReplace_TwoSlotsByTheIndexMapTakenBeforeTheFirstWrite()
    {
        var path = CreateCustomPck("Custom_Music.pck");
        // The map from music ID to slot index is taken once, before any write, and is reused for
        // both replacements.
        var slotOf = _pck.ParsePck(path)!.Entries.ToDictionary(e => e.MusicId, e => e.Index);
        // 9000 and 5000 bytes, so both writes are larger than a placeholder.
        var (a, b) = (Wem(9000, 0x51), Wem(5000, 0x52));

        Assert.True(_pck.ReplaceSlotAudio(path, slotOf[3000], a, out _));
        Assert.True(_pck.ReplaceSlotAudio(path, slotOf[3001], b, out _));

        var pck = _pck.ParsePck(path)!;
        // Each slot must hold its own WEM afterwards, so the indices read before the first write
        // still pointed at the right slots.
        Assert.Equal(a, _pck.ExtractSlotAudio(pck, 0));
        Assert.Equal(b, _pck.ExtractSlotAudio(pck, 1));
    }

    [Fact]
    public async Task Preview_DecodesSlot2AndPlaysItWithItsLength()
    {
        var path = CreateCustomPck("Custom_Music.pck");
        var wav = Path.Combine(_dir, "theme.wav");
        // Three seconds of the generator's default signal at 48 kHz stereo.
        WaveFileWriter.CreateWaveFile16(wav, new OffsetSampleProvider(new SignalGenerator(48000, 2)) { Take = TimeSpan.FromSeconds(3) });
        // The WAV becomes a PCM RIFX WEM in slot 2, which is then extracted to disk for the
        // preview.
        _pck.ReplaceSlotAudio(path, 2, WwisePckService.BuildPcmRifxWemFromWav(wav), out _, out _);
        var wem = Path.Combine(_dir, "preview.wem");
        File.WriteAllBytes(wem, _pck.ExtractSlotAudio(_pck.ParsePck(path)!, 2)!);
        var vgm = new VgmStreamService();
        vgm.Detect();
        using var player = AudioPlaybackFactory.Create();

        // vgmstream decodes the extracted WEM to a WAV, and the platform player loads and plays
        // it.
        await player.PlayAsync((await vgm.DecodeToWavAsync(wem, 1))!);

        // The precision argument rounds both values to two decimals, so the player must report
        // 3.00 s.
        Assert.Equal(3.0, player.TotalDuration.TotalSeconds, 2);
    }

    [Fact]
    public async Task BatchJsfb_RefusesACountOutsideOneTo10000()
    {
        // "0" lies outside the 1–10000 range, so the command must stop with the status message
        // checked below.
        using var page = new CustomMusicWindowViewModel(null!) { BatchCount = "0" };

        await page.CopyBatchEntriesCommand.ExecuteAsync(null);

        Assert.Equal("Count must be between 1 and 10000", page.StatusText);
    }

    [Fact]
    public void ExtendMusicPck_AddsSlotsAfterTheLastCustomOne()
    {
        var music = GameMusicPck();
        var extender = new MusicBankExtenderService();

        // The second call must continue after 3001 instead of starting again at 3000.
        Assert.True(extender.ExtendMusicPck(music, 2, out _));
        Assert.True(extender.ExtendMusicPck(music, 1, out _));

        var map = new MusicBankParser().Parse(music);
        Assert.Equal(new[] { 7, 3000, 3001, 3002 }, map.Keys.Order());
        // The last added ID plays the file ID that MusicIdToFileId gives for it.
        Assert.Equal(CustomMusicPckService.MusicIdToFileId(3002), map[3002].PlayFileId);
    }

    [Fact]
    public void CreateMusicPack_WemsThenPlaceholders_WithAStandaloneBankRoutingThem()
    {
        var wem = Path.Combine(_dir, "theme.wem");
        File.WriteAllBytes(wem, Wem(3000, 0x11));

        // One WEM and three slots: the first slot gets the WEM, and the other two become
        // placeholders.
        var pack = WwiseSoundBankService.CreateMusicPack([wem], _dir, "Custom_Music", 3000, 3);
        var bnkPck = Path.Combine(_dir, "Custom_Music_bnk.pck");
        // A separate bank PCK with three routes, parsed below to check each slot's file ID.
        Assert.True(new MusicBankExtenderService().CreateStandaloneBank(3, bnkPck, out _));

        Assert.True(pack.Success, pack.Message);
        Assert.Equal(new[] { "theme.wem", "(placeholder)", "(placeholder)" }, pack.Slots.Select(s => s.FileName));
        var pck = _pck.ParsePck(pack.AudioContainerPath)!;
        Assert.Equal(File.ReadAllBytes(wem), _pck.ExtractSlotAudio(pck, 0));
        var map = new MusicBankParser().Parse(bnkPck);
        // For every slot, the route under its IndexId must play that slot's FileId.
        Assert.Equal(pack.Slots.Select(s => s.FileId), pack.Slots.Select(s => map[s.IndexId].PlayFileId));
        // Quotes in the superstar name must come out escaped as \" in the JSFB entry.
        Assert.Contains("\"superstar_name\": \"Randy \\\"The Viper\\\"\"", pack.Slots[0].GenerateJsfbEntry("Randy \"The Viper\"", "Voices"));
    }

    [Fact]
    public void CreateMusicPack_WithNoSlots_GivesTheBuildersMessage()
    {
        var pack = WwiseSoundBankService.CreateMusicPack([], _dir, "Custom_Music", 3000, 0);

        Assert.False(pack.Success);
        Assert.Equal("No files to build", pack.Message);
    }

    [Fact]
    public void SyncSoundBank_AddsOnlyMissingDefinitions_ToACopy()
    {
        var music = GameMusicPck();
        var audio = WwiseSoundBankService.CreateMusicPack([], _dir, "Custom_Music", 3000, 2).AudioContainerPath;
        var synced = Path.Combine(_dir, "music_synced.pck");

        // The first sync reads the game PCK and writes a copy. The second reads that copy and
        // writes over it.
        var first = WwiseSoundBankService.SyncSoundBankToAudio(audio, music, synced);
        var second = WwiseSoundBankService.SyncSoundBankToAudio(audio, synced, synced);

        // Neither of the two placeholder slots is routed in the game bank, so both are added.
        Assert.Equal((true, 2, 0, 2, 2), (first.Success, first.AddedCount, first.ExistingSoundDefs, first.MissingCount, first.TotalAudioFiles));
        Assert.Equal((0, 2, "All 2 audio files already have sound definitions."), (second.AddedCount, second.ExistingSoundDefs, second.Message));
        // The game PCK itself still has its three HIRC objects, so only the copy was changed.
        Assert.Equal(3, WwiseSoundBankService.ParseSoundBank(music).HircObjectCount);
        // The copy routes 3001 to the second slot's file ID.
        Assert.Equal(1_080_000_001u, new MusicBankParser().Parse(synced)[3001].PlayFileId);
    }

    [Fact]
    public void AddSlotsToSoundBank_RoutesNewFileIds_ButNotTheGamesOwnMusicId()
    {
        var music = GameMusicPck();
        var expanded = Path.Combine(_dir, "music_expanded.pck");

        // A file ID for ID 7 is passed along with one for 3100. Only the 3100 route is added,
        // since ID 7 is the game's own.
        var result = WwiseSoundBankService.AddSlotsToSoundBank(music, [CustomMusicPckService.MusicIdToFileId(7), 1_080_000_100u], expanded);

        Assert.Equal((true, 1), (result.Success, result.AddedCount));
        // The result lists the hash of the Play_MUS_ID_3100 event among the event IDs.
        Assert.Contains(MusicBankParser.Fnv1Hash("Play_MUS_ID_3100"), result.EventIds);
        var map = new MusicBankParser().Parse(expanded);
        Assert.Equal(555u, map[7].PlayFileId);
        Assert.Equal(1_080_000_100u, map[3100].PlayFileId);
    }

    [Fact]
    public void RestoreMods_BackedUpAudioGoesBackAfterTheGameResetsThePck()
    {
        var path = CreateCustomPck("Custom_Music.pck");
        var replaced = Wem(3000, 0x21);
        var added = Wem(3000, 0x22);
        try
        {
            // what ReplaceSlot / AddSingleSlot record, then a game update puts back a fresh PCK
            PckBackupService.BackupReplace(path, 1, 3001, 1_080_000_001u, replaced, "theme.wem");
            PckBackupService.BackupAdd(path, 3005, CustomMusicPckService.MusicIdToFileId(3005), added, "extra.wem");
            // Recreating the PCK at the same path leaves only placeholders, while the recorded
            // backups remain.
            CreateCustomPck("Custom_Music.pck");

            // RestoreModsAsync's two passes
            var pck = _pck.ParsePck(path)!;
            // Replace backups go back into the slot that now holds their music ID. Add backups are
            // appended with a file ID computed from the PCK's detected scheme and legacy offset.
            foreach (var mod in PckBackupService.GetRestorableEntries(path))
            {
                var audio = PckBackupService.LoadBackupAudio(path, mod)!;
                if (mod.Type == "replace")
                    Assert.True(_pck.ReplaceSlotAudio(path, pck.Entries.First(e => e.MusicId == mod.MusicId).Index, audio, out _));
                else
                    Assert.True(_pck.AddSlotWithAudio(path, audio, mod.MusicId, CustomMusicPckService.ComputeFileIdForScheme(mod.MusicId, CustomMusicPckService.DetectScheme(pck), pck.LegacyOffset), out _));
            }

            pck = _pck.ParsePck(path)!;
            // Slot 1 must hold the replaced WEM again, and the added WEM must sit in the slot
            // carrying 3005's file ID.
            Assert.Equal(replaced, _pck.ExtractSlotAudio(pck, 1));
            Assert.Equal(added, _pck.ExtractSlotAudio(pck, pck.Entries.Single(e => e.FileId == CustomMusicPckService.MusicIdToFileId(3005)).Index));
        }
        finally
        {
            // The backup directory for this PCK is deleted here whatever the outcome.
            Directory.Delete(PckBackupService.GetBackupDir(path), true);
        }
    }
}
