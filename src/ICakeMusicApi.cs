namespace SoundFactory;

using SoundFactory.Services;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

/// <summary>
/// Public API for SoundFactory audio pack management within CakeMusic.
/// Provides access to Wwise audio pack (PCK) operations.
/// </summary>
public interface ICakeMusicApi
{
    /// <summary>
    /// Gets the current configuration.
    /// </summary>
    CakeMusicConfig Config { get; }

    /// <summary>
    /// Checks if external tools are available.
    /// </summary>
    ToolAvailability CheckTools();

    /// <summary>
    /// Loads and parses a PCK file.
    /// </summary>
    ApiResult<PckInfo> LoadPck(string pckPath);

    /// <summary>
    /// Replaces an audio slot in a PCK file with a WEM file.
    /// </summary>
    ApiResult ReplaceSlot(string pckPath, int slotIndex, string wemPath, string? outputPath = null);

    /// <summary>
    /// Adds additional audio slots to a PCK file.
    /// </summary>
    ApiResult<int> AddSlots(string pckPath, int count, string outputPath);

    /// <summary>
    /// Extracts a WEM file from a PCK.
    /// </summary>
    ApiResult<string> ExtractWem(string pckPath, int slotIndex, string? outputDir = null);

    /// <summary>
    /// Extracts all WEM files from a PCK.
    /// </summary>
    Task<ApiResult<List<string>>> ExtractAllAsync(string pckPath, string outputDir, IProgress<int>? progress = null);

    /// <summary>
    /// Gets the number of available (replaceable) slots in a PCK.
    /// </summary>
    int GetAvailableSlotSpace(string pckPath);

    /// <summary>
    /// Creates a music pack from the given options.
    /// </summary>
    ApiResult<MusicPackResult> CreateMusicPack(CreatePackOptions options);

    /// <summary>
    /// Extends a Wwise sound bank by adding the specified number of additional slots.
    /// </summary>
    ApiResult ExtendSoundBank(string musicPckPath, int additionalSlots);

    /// <summary>
    /// Parses a Wwise sound bank and returns information about its structure.
    /// </summary>
    ApiResult<SoundBankInfo> ParseSoundBank(string musicPckPath);

    // ══════════════════════════════════════════════════════════════
    // INDEX HELPER METHODS
    // ══════════════════════════════════════════════════════════════

    /// <summary>
    /// Gets the index ID for a given file ID.
    /// </summary>
    int GetIndexId(uint fileId);

    /// <summary>
    /// Gets the file ID for a given index ID.
    /// </summary>
    uint GetFileId(int indexId);

    /// <summary>
    /// Converts an index ID to a slot index.
    /// </summary>
    int GetSlotIndex(int indexId);

    /// <summary>
    /// Converts a slot index to an index ID.
    /// </summary>
    int GetIndexIdFromSlot(int slotIndex);

    // ══════════════════════════════════════════════════════════════
    // CONVERSION HELPER METHODS
    // ══════════════════════════════════════════════════════════════

    /// <summary>
    /// Computes the Wwise hash for a given name.
    /// </summary>
    uint ComputeWwiseHash(string name);

    /// <summary>
    /// Converts an audio file to WEM format.
    /// </summary>
    Task<ApiResult<string>> ConvertToWemAsync(string inputPath, WemEncodeOptions? options = null);

    /// <summary>
    /// Decodes a WEM file to WAV format.
    /// </summary>
    Task<ApiResult<string>> DecodeWemAsync(string wemPath, string? outputPath = null);

    // ══════════════════════════════════════════════════════════════
    // COMBINED OPERATIONS
    // ══════════════════════════════════════════════════════════════

    /// <summary>
    /// Injects an audio file into a slot.
    /// </summary>
    Task<ApiResult> InjectAudioAsync(string pckPath, int slotIndex, string audioPath, WemEncodeOptions? options = null);

    // ══════════════════════════════════════════════════════════════
    // DATABASE METHODS
    // ══════════════════════════════════════════════════════════════

    /// <summary>
    /// Loads the sound database.
    /// </summary>
    Task<ApiResult<int>> LoadDatabaseAsync(string? databasePath = null);

    /// <summary>
    /// Gets the display name for a sound from the database.
    /// </summary>
    string? GetSoundName(uint fileId);

    // ══════════════════════════════════════════════════════════════
    // GAME INTEGRATION METHODS
    // ══════════════════════════════════════════════════════════════

    /// <summary>
    /// Exports slot mapping for game integration.
    /// </summary>
    ApiResult ExportSlotMapping(string pckPath, string outputPath);

    /// <summary>
    /// Launches the SoundFactory visual editor.
    /// </summary>
    ApiResult LaunchEditor(string? pckPath = null, int? selectedSlot = null);
}
