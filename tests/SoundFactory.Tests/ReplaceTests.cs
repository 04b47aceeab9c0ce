/*
 * Tests writing audio into Wwise AKPK packages: replacing one WEM by FileId either in place or by
 * a rebuild, extracting, appending slots, restoring from backups, keeping a big-endian package's
 * bank codec in step, converting WAV to Opus WEM, and the view-model flows for drop, bulk replace
 * and adjust. Packages come from WritePck built over PcmRiff buffers, which serve as WAV input and
 * as PCM WEMs alike, with FileIds 1000, 1001 and onward in order. Results are checked by parsing
 * the output, extracting stored WEMs into fresh folders and comparing bytes with what went in.
 */
using System.Buffers.Binary;
using System.Text;
using SoundFactory.Services;
using SoundFactory.ViewModels;
using Xunit;

namespace SoundFactory.Tests;

public class ReplaceTests
{
    /// <summary>
    /// Every WEM in the built packages starts on a multiple of 256 bytes, and each table entry
    /// gives this as its block size.
    /// </summary>
    private const int Block = 256;

    /// <summary>
    /// A new GUID-named folder per call keeps tests from sharing packages.
    /// </summary>
    private static string NewTempDir() =>
        Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "sf-replace-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>A 48 kHz mono 16-bit PCM RIFF (a WAV, and a PCM WEM as the parser reads it).</summary>
    private static byte[] PcmRiff(int samples, int seed)
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        // The RIFF size is 36 plus the data size, so with the 44-byte header the file is 44 +
        // samples * 2 bytes long: 9600 samples give 19244.
        w.Write("RIFF"u8); w.Write(36 + samples * 2); w.Write("WAVEfmt "u8); w.Write(16);
        // Format 1 (PCM), one channel, 48000 Hz, 96000 bytes per second and 2-byte frames, that is
        // 48000 * 2 and one 16-bit sample per frame.
        w.Write((short)1); w.Write((short)1); w.Write(48000); w.Write(96000); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8); w.Write(samples * 2);
        // The seed scales the sine's step, so buffers with different seeds hold different samples,
        // while the same seed and length repeat exactly.
        for (int i = 0; i < samples; i++) w.Write((short)(Math.Sin(i * 0.05 * seed) * 8000));
        return ms.ToArray();
    }

    /// <summary>
    /// Smallest AKPK v2: 16-byte header, 16-byte string map, 16-byte reserved, stream table at 56.
    /// With a genericEntrySize, a version-0 pack whose one section at 16 holds entries of that size.
    /// </summary>
    private static string WritePck(string dir, params byte[][] wems) => WritePck(dir, 0, wems);

    private static string WritePck(string dir, int genericEntrySize, params byte[][] wems)
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        // In the version-2 layout the table starts at 56 with 20 bytes per entry; three WEMs end
        // it at 116, and the header size field holds that less 8.
        int tableEnd = 56 + wems.Length * 20;
        // A nonzero genericEntrySize writes version 0 in place of 2.
        w.Write("AKPK"u8); w.Write(tableEnd - 8); w.Write(genericEntrySize > 0 ? 0 : 2); w.Write(0);
        // The version-0 layout has one section: its byte size, 8 plus the entries, then the entry
        // count, with the entries right after.
        if (genericEntrySize > 0) { w.Write(8 + wems.Length * genericEntrySize); w.Write(wems.Length); }
        else
        {
            w.Write(16); w.Write(0); w.Write(0L);
            w.Write(16); w.Write(0); w.Write(0L);
            w.Write(0); w.Write(wems.Length);
        }
        long pos = Block;
        for (int i = 0; i < wems.Length; i++)
        {
            // Each entry is FileId 1000 + i, block size, byte length, start block and a zero, so
            // row 1 has FileId 1001 as the tests expect.
            w.Write(1000u + (uint)i); w.Write(Block); w.Write(wems[i].Length); w.Write((uint)(pos / Block)); w.Write(0);
            // With 24-byte entries the 20 bytes written get 4 zero bytes of padding; for the
            // default 0 nothing is added.
            w.Write(new byte[Math.Max(0, genericEntrySize - 20)]);
            // pos grows by the WEM length rounded up to whole blocks: the 644-byte WEM from 300
            // samples takes 768 bytes, so the next one starts at block 4.
            pos += (wems[i].Length + Block - 1) / Block * Block;
        }
        foreach (var wem in wems)
        {
            // Each WEM goes to the next block boundary after what has been written, which matches
            // the start blocks above as long as the header and table stay under 256 bytes.
            ms.Position = (ms.Length + Block - 1) / Block * Block;
            w.Write(wem);
        }
        // Padding the last WEM to a full block makes the file end at pos, the end of the last
        // slot.
        ms.SetLength(pos);
        var path = Path.Combine(dir, "test.pck");
        File.WriteAllBytes(path, ms.ToArray());
        return path;
    }

    /// <summary>
    /// Each extraction gets its own new folder, so extracting the same index twice in one test
    /// never reads an earlier file.
    /// </summary>
    private static byte[] Extract(string pck, int index, string dir) =>
        File.ReadAllBytes(WwisePckService.ExtractWem(pck, index, Directory.CreateDirectory(Path.Combine(dir, "x" + Guid.NewGuid().ToString("N"))).FullName));

    /// <summary>
    /// 9600 samples give a 19244-byte WEM, far larger than row 1's 844 bytes and its 1024-byte
    /// slot, so it forces a rebuild; 50 samples give 144 bytes and fit in place. Each case runs
    /// with the default 20-byte entries and with 24-byte ones.
    /// </summary>
    [Theory]
    [InlineData(9600, "Full rebuild (new file larger than slot)", 0)]
    [InlineData(50, "In-place replacement", 0)]
    [InlineData(9600, "Full rebuild (new file larger than slot)", 24)]
    [InlineData(50, "In-place replacement", 24)]
    public void ReplaceWemByFileId_ReopenedPckHoldsNewWemAndKeepsOthers(int samples, string method, int genericEntrySize)
    {
        var dir = NewTempDir();
        var wems = new[] { PcmRiff(300, 1), PcmRiff(400, 2), PcmRiff(500, 3) };
        var pck = WritePck(dir, genericEntrySize, wems);
        var newWem = Path.Combine(dir, "new.wem");
        File.WriteAllBytes(newWem, PcmRiff(samples, 4));
        var output = Path.Combine(dir, "out.pck");

        // The preview reads the same source package before the replace, and its RequiresRebuild
        // must agree with the method the replace reports.
        var preview = WwisePckService.PreviewReplacementByFileId(pck, 1001, newWem);
        var result = WwisePckService.ReplaceWemByFileId(pck, 1001, newWem, output);

        Assert.True(result.Success, result.Message);
        Assert.Equal(method, result.Method);
        Assert.Equal(preview.RequiresRebuild, method.StartsWith("Full"));
        var info = WwisePckService.ParsePck(output);
        // Sizes and durations are checked only after ReadAllWemInfoFast has run over the parsed
        // entries.
        WwisePckService.ReadAllWemInfoFast(output, info);
        Assert.Equal(3, info.EmbeddedFiles.Count);
        // 44 header bytes plus two per sample: 50 samples give 144.
        Assert.Equal((uint)(44 + samples * 2), info.EmbeddedFiles[1].Size);
        // At 48000 samples a second, 9600 samples last 0.2 s and 50 about 0.00104 s, compared to
        // six decimal places.
        Assert.Equal(samples / 48000.0, info.EmbeddedFiles[1].DurationSeconds, 6);
        Assert.Equal(File.ReadAllBytes(newWem), Extract(output, 1, dir));
        Assert.Equal(wems[2], Extract(output, 2, dir));
        // An output path was given, so the source package must be left as it was.
        Assert.Equal(wems[1], Extract(pck, 1, dir)); // the source package is left as it was
    }

    [Fact]
    public void ExtractWem_GivesTheStoredBytesExactly()
    {
        var dir = NewTempDir();
        // 333 samples give 710 bytes, which do not end on a block boundary, so the exact
        // comparison shows that slot padding is not returned.
        var wems = new[] { PcmRiff(100, 1), PcmRiff(333, 2) };
        var pck = WritePck(dir, wems);

        Assert.Equal(wems[0], Extract(pck, 0, dir));
        Assert.Equal(wems[1], Extract(pck, 1, dir));
    }

    [Fact]
    public void Replace_RejectsNonAudioFileAndUnknownId()
    {
        var dir = NewTempDir();
        var pck = WritePck(dir, PcmRiff(100, 1), PcmRiff(100, 2));
        // Both calls must fail without writing, so the package bytes are compared with this copy
        // at the end.
        var before = File.ReadAllBytes(pck);
        var text = Path.Combine(dir, "notes.txt");
        File.WriteAllText(text, "these are not the sounds you are looking for");

        // FileId 1000 exists, but a text file has no RIFF header; no output path is given, so a
        // success would have written into the package itself.
        var bad = WwisePckService.ReplaceWemByFileId(pck, 1000, text);
        // 4242 is not in the package, which holds only 1000 and 1001, and the message names the
        // missing id.
        var missing = WwisePckService.ReplaceWemByFileId(pck, 4242, text);

        Assert.False(bad.Success);
        Assert.Equal("New file is not a valid WEM/WAVE file.", bad.Message);
        Assert.False(missing.Success);
        Assert.StartsWith("FileId 4242 not found", missing.Message);
        Assert.Equal(before, File.ReadAllBytes(pck));
    }

    [Fact]
    public void AddNewSlots_AppendsTwoReadableRows()
    {
        var dir = NewTempDir();
        var wems = new[] { PcmRiff(100, 1), PcmRiff(200, 2), PcmRiff(300, 3) };
        var pck = WritePck(dir, wems);
        var added = new[] { PcmRiff(700, 4), PcmRiff(50, 5) };
        var files = added.Select((b, i) => { var p = Path.Combine(dir, $"add{i}.wem"); File.WriteAllBytes(p, b); return p; }).ToList();
        var output = Path.Combine(dir, "added.pck");

        var result = WwisePckService.AddNewSlots(pck, files, output);

        Assert.True(result.Success, result.Message);
        // The new slots continue the FileId sequence as 1003 and 1004, in the order the files are
        // listed.
        Assert.Equal(new[] { 1003u, 1004u }, result.NewFileIds);
        var info = WwisePckService.ParsePck(output);
        Assert.Equal(new uint[] { 1000, 1001, 1002, 1003, 1004 }, info.EmbeddedFiles.Select(e => e.FileId));
        // The last old WEM is checked to show that appending rows leaves existing data where it
        // was.
        Assert.Equal(wems[2], Extract(output, 2, dir));
        Assert.Equal(added[0], Extract(output, 3, dir));
        Assert.Equal(added[1], Extract(output, 4, dir));
        // A version-0 package with 24-byte entries is refused.
        Assert.False(WwisePckService.AddNewSlots(WritePck(NewTempDir(), 24, wems), files, output).Success); // 24-byte records
    }

    [Fact]
    public void BackupReplace_KeepsTheModSoItCanBePutBackAfterTheGameRestoresThePck()
    {
        var dir = NewTempDir();
        var original = new[] { PcmRiff(100, 1), PcmRiff(200, 2) };
        var pck = WritePck(dir, original);
        var mod = PcmRiff(150, 7);
        var modPath = Path.Combine(dir, "mod.wem");
        File.WriteAllBytes(modPath, mod);
        try
        {
            // Without an output path the mod is written into the package itself before the backup
            // is recorded.
            Assert.True(WwisePckService.ReplaceWemByFileId(pck, 1001, modPath).Success);
            // Records the mod's bytes for row 1 and FileId 1001 under the package path, along with
            // the file name it came from.
            PckBackupService.BackupReplace(pck, 1, 42, 1001, mod, "mod.wav");
            // Rewriting the same test.pck in the same folder with the original WEMs puts the
            // vanilla package back while the backup record stays.
            WritePck(dir, original); // a game update puts the vanilla package back

            // There is exactly one restorable entry, and the summary's first and last values are
            // one entry and the mod's byte length.
            var entry = Assert.Single(PckBackupService.GetRestorableEntries(pck));
            Assert.Equal((1, 0, (long)mod.Length), PckBackupService.GetManifestSummary(pck));
            var restorePath = Path.Combine(dir, "restore.wem");
            File.WriteAllBytes(restorePath, PckBackupService.LoadBackupAudio(pck, entry)!);
            // The backed-up bytes go to a file and back through the ordinary replace, so the
            // package holds the mod again.
            Assert.True(WwisePckService.ReplaceWemByFileId(pck, entry.FileId, restorePath).Success);
            Assert.Equal(mod, Extract(pck, 1, dir));
        }
        finally { Directory.Delete(PckBackupService.GetBackupDir(pck), true); }
    }

    [Fact]
    public void ReplaceInBigEndianPck_SetsPcmCodecOnTheBanksSoundObject()
    {
        var dir = NewTempDir();
        const uint wemId = 0x1234ABCD;
        // Bank: BKHD + HIRC with one Sound object (type 2) whose source id is the WEM, codec Vorbis.
        var bank = new byte[16 + 12 + 8 + 24];
        "BKHD"u8.CopyTo(bank); BinaryPrimitives.WriteUInt32BigEndian(bank.AsSpan(4), 8);
        "HIRC"u8.CopyTo(bank.AsSpan(16)); BinaryPrimitives.WriteUInt32BigEndian(bank.AsSpan(20), 4 + 8 + 24);
        // The HIRC body starts with the object count, 1.
        BinaryPrimitives.WriteUInt32BigEndian(bank.AsSpan(24), 1);
        // The one object gets type 2, a Sound, and the next field gives its body 24 bytes starting
        // at offset 36.
        BinaryPrimitives.WriteUInt32BigEndian(bank.AsSpan(28), 2);
        BinaryPrimitives.WriteUInt32BigEndian(bank.AsSpan(32), 24);
        // The plugin id sits 4 bytes into the object body and starts as Vorbis, which the replace
        // must change.
        BinaryPrimitives.WriteUInt32BigEndian(bank.AsSpan(36 + 4), BnkHircPatcher.PluginId_Vorbis);
        // The WEM's id sits 20 bytes into the body, so this Sound object refers to the WEM being
        // replaced.
        BinaryPrimitives.WriteUInt32BigEndian(bank.AsSpan(36 + 20), wemId);

        var wav = Path.Combine(dir, "in.wav");
        File.WriteAllBytes(wav, PcmRiff(200, 3));
        // The WAV becomes a big-endian RIFX WEM, used both as the stored WEM and as the
        // replacement.
        var rifx = WwisePckService.BuildPcmRifxWemFromWav(wav);
        // Big-endian AKPK: one section of two 20-byte entries at 24, an empty second section.
        var pck = new byte[Block * 4];
        "AKPK"u8.CopyTo(pck);
        // Every field is big-endian; the section at 24 holds a count of 2, the bank entry with id
        // 7 at block 1 and the WEM entry at block 2, and 44 equals 4 for the count plus two
        // 20-byte entries.
        foreach (var (off, val) in new[] { (4, 64u), (8, 1u), (12, 8u), (16, 44u), (20, 4u), (24, 2u),
                     (28, 7u), (32, (uint)Block), (36, (uint)bank.Length), (40, 1u),
                     (48, wemId), (52, (uint)Block), (56, (uint)rifx.Length), (60, 2u) })
            BinaryPrimitives.WriteUInt32BigEndian(pck.AsSpan(off), val);
        // The bank fills block 1 at byte 256 and the RIFX WEM block 2 at byte 512, matching the
        // start blocks in the table.
        bank.CopyTo(pck, Block);
        rifx.CopyTo(pck, Block * 2);
        var pckPath = Path.Combine(dir, "be.pck");
        File.WriteAllBytes(pckPath, pck);
        var newWem = Path.Combine(dir, "new.wem");
        File.WriteAllBytes(newWem, rifx);

        // The replacement is the same RIFX, so what changes is only the bank's codec.
        var result = WwisePckService.ReplaceWemByFileId(pckPath, wemId, newWem);

        Assert.True(result.Success, result.Message);
        // One Sound object in the bank was updated.
        Assert.Contains("HIRC synced: 1", result.Message);
        var after = File.ReadAllBytes(pckPath);
        // The plugin id at bank offset 40, which is Block + 40 in the package, reads PCM after the
        // replace.
        Assert.Equal(BnkHircPatcher.PluginId_PCM, BinaryPrimitives.ReadUInt32BigEndian(after.AsSpan(Block + 36 + 4)));
    }

    [Fact]
    public async Task ConvertToWemAsync_OpusPresetEncodesWithoutWwise()
    {
        var dir = NewTempDir();
        var wav = Path.Combine(dir, "tone.wav");
        // 48000 samples make one second of audio.
        File.WriteAllBytes(wav, PcmRiff(48000, 2));
        var output = Path.Combine(dir, "tone.wem");

        var result = await new WwiseConverterService().ConvertToWemAsync(
            wav, output, new WwiseConversionSettings { Preset = WwiseConversionPreset.OpusMedium });

        Assert.True(result.Success, result.ErrorMessage);
        Assert.Equal(output, result.OutputPath);
        var bytes = File.ReadAllBytes(output);
        // The reported size must match the file written to disk.
        Assert.Equal(bytes.Length, result.OutputFileSize);
        // The codec is read back from the written bytes, not taken from the settings.
        Assert.Equal("Opus", WwisePckService.DetectCodecFromWemBytes(bytes, bytes.Length));
    }

    /// <summary>
    /// The caller owns the returned view model and must dispose it.
    /// </summary>
    private static async Task<MainViewModel> OpenAsync(string pck)
    {
        var vm = new MainViewModel();
        await vm.OpenFromArgsAsync(["--open", pck]);
        return vm;
    }

    private static string WriteWem(string dir, string name, int samples, int seed)
    {
        var path = Path.Combine(dir, name);
        File.WriteAllBytes(path, PcmRiff(samples, seed));
        return path;
    }

    [Fact]
    public async Task DropWem_ReplacesTheRowAndBacksUpTheOriginalFirst()
    {
        var dir = NewTempDir();
        // A unique package name keeps backups from other runs out of the search below, which
        // matches backup files by the package's name.
        var pck = Path.Combine(dir, $"drop{Guid.NewGuid():N}.pck");
        File.Move(WritePck(dir, PcmRiff(300, 1), PcmRiff(400, 2)), pck);
        var original = File.ReadAllBytes(pck);
        // 9600 samples give 19244 bytes, larger than row 1's 844.
        var dropped = WriteWem(dir, "dropped.wem", 9600, 5);
        using var vm = await OpenAsync(pck);

        await vm.HandleAudioDropAsync(dropped, vm.Sounds[1]);

        Assert.StartsWith("✓ Successfully replaced", vm.StatusText);
        // The row's FileSize is updated to the dropped file's length.
        Assert.Equal((uint)new FileInfo(dropped).Length, vm.Sounds[1].FileSize);
        Assert.Equal(File.ReadAllBytes(dropped), Extract(pck, 1, dir));
        var backups = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SoundFactory", "pckbackups");
        // Single shows that exactly one backup was made under ApplicationData in
        // SoundFactory/pckbackups, and its bytes equal the package from before the drop.
        Assert.Equal(original, File.ReadAllBytes(Assert.Single(Directory.GetFiles(backups, Path.GetFileNameWithoutExtension(pck) + "_*"))));
    }

    [Fact]
    public async Task BulkReplace_OpenPackListsAndPlaysTheNewAudioOfBothRows()
    {
        var dir = NewTempDir();
        // Each row holds 4800 samples, which is 0.1 s.
        var pck = WritePck(dir, PcmRiff(4800, 1), PcmRiff(4800, 2), PcmRiff(4800, 3));
        var first = WriteWem(dir, "first.wem", 24000, 4);
        var second = WriteWem(dir, "second.wem", 12000, 5);
        using var vm = await OpenAsync(pck);
        vm.SelectedSound = vm.Sounds[0];
        // Playing row 0 first extracts its old 0.1 s audio, so a stale copy already exists when
        // the bulk replace runs.
        await vm.PlaySelectedCommand.ExecuteAsync(null); // extracts row 0's old audio
        // Only rows 0 and 2 are queued; BulkReplaceItems follow that order, so item 1 is row 2.
        vm.OpenBulkReplaceView([vm.Sounds[0], vm.Sounds[2]]);
        vm.BulkReplaceItems[0].FilePath = first;
        vm.BulkReplaceItems[1].FilePath = second;

        await vm.ExecuteBulkReplaceCommand.ExecuteAsync(null);
        // The status is read straight after the bulk replace, before playback runs.
        var status = vm.StatusText;
        vm.SelectedSound = vm.Sounds[0];
        await vm.PlaySelectedCommand.ExecuteAsync(null);
        // Waits up to 40 × 50 ms, two seconds, for the player to report a duration of at least 0.4
        // s.
        for (int i = 0; i < 40 && vm.TotalDuration.TotalSeconds < 0.4; i++) await Task.Delay(50);

        Assert.StartsWith("✓ Bulk Replace: 2 sound(s) replaced", status);
        // 24000 samples at 48000 Hz give 0.5 s.
        Assert.Equal(0.5, vm.TotalDuration.TotalSeconds, 2); // not the 0.1 s extracted before the replace
        Assert.Equal(File.ReadAllBytes(second), Extract(pck, 2, dir));
        // Sizes are 48044 for the first file, 9644 for the untouched middle row (44 + 4800 * 2)
        // and 24044 for the second file.
        Assert.Equal([new FileInfo(first).Length, 9644, new FileInfo(second).Length], vm.Sounds.Select(s => (long)s.FileSize));
    }

    [Fact]
    public async Task Adjust_DecodesTheSoundForTheConverterAndPutsTheResultBack()
    {
        var dir = NewTempDir();
        var pck = WritePck(dir, PcmRiff(300, 1), PcmRiff(4800, 2));
        var adjusted = PcmRiff(4800, 2); // the converter's output: the same sound at half volume
        // Starting after the 44-byte header, each 16-bit little-endian sample is halved in place.
        for (int i = 44; i < adjusted.Length; i += 2) BinaryPrimitives.WriteInt16LittleEndian(adjusted.AsSpan(i), (short)(BinaryPrimitives.ReadInt16LittleEndian(adjusted.AsSpan(i)) / 2));
        var result = Path.Combine(dir, "adjusted.wem");
        File.WriteAllBytes(result, adjusted);
        using var vm = await OpenAsync(pck);
        vm.SelectedSound = vm.Sounds[1];

        // Adjusting decodes the selected sound to PendingAdjustWavPath and switches to the
        // converter view; both are read before completion.
        await vm.AdjustSelectedAudioCommand.ExecuteAsync(null);
        var decodedForConverter = File.Exists(vm.PendingAdjustWavPath);
        var viewDuringAdjust = vm.ActiveView;
        // Completing with the converter's file writes it into row 1 and returns to the browser
        // view.
        await vm.CompleteAdjustmentAsync(result);

        Assert.Equal("converter", viewDuringAdjust);
        Assert.True(decodedForConverter);
        Assert.Equal(adjusted, Extract(pck, 1, dir));
        Assert.Equal("browser", vm.ActiveView);
        // The selection still points at FileId 1001 after the package has been rewritten.
        Assert.Equal(1001u, vm.SelectedSound?.FileId);
    }
}
