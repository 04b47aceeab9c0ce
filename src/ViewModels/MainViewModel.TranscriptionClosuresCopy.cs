/*
 * Runs batch transcription as a producer and consumer pair. DecodeAllAsync pulls each queued
 * sound's embedded bytes out of its package file, decodes them to WAV in a temp folder and pushes
 * (sound, path, index) tuples into a shared channel. Workers started by StartWorker drain that
 * channel through the transcription service. Each transcript either becomes a label at once or
 * goes to a background LLM task, and labels reach both the sound, on the UI thread, and the
 * label-override store. Counters are shared under counterLock, and completing the channel writer
 * is what ends the workers' loops.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NAudio.Wave;
using SoundFactory.Models;
using SoundFactory.Services;

namespace SoundFactory.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable
{
  private sealed partial class TranscribeWorkers
  {
    internal async System.Threading.Tasks.Task
    DecodeAllAsync ()
    {
      try
      {
        // Decode concurrency follows the Whisper parallelism but is clamped to 4–8, so a
        // parallelism of 2 still decodes four at a time and 12 is cut to eight.
        SemaphoreSlim decodeSemaphore =
        new System.Threading.SemaphoreSlim(System.Math.Clamp(this
        .whisperParallelism, 4, 8));
        // Every sound gets its own task up front, and the semaphore limits how many decode at
        // once. The index i travels with each result so progress shows batch position rather than
        // completion order.
        await System.Threading.Tasks.Task.WhenAll(this.tally.batch.toTranscribe.
        Select<SoundEntry, System.Threading.Tasks.Task>(async (SoundEntry sound, int i)
        =>
        {
          await decodeSemaphore.WaitAsync(this.tally.batch.ct);
          try
          {
            this.tally.batch.ct.ThrowIfCancellationRequested();
            // In multi-file batches a sound with its own source path is read from that package;
            // otherwise the batch's current file is used.
            string currentSourcePck = this.tally.batch.isMultiFile &&
            !string.IsNullOrEmpty(sound.SourceFilePath) ? sound.SourceFilePath :
            this.tally.batch.currentFilePath;
            if (string.IsNullOrEmpty(currentSourcePck))
              return;
            PckFileInfo pi = null;
            // The layout comes from the indexed snapshot for that path when present, else from the
            // current package snapshot; with neither, the sound is skipped.
            if (this.tally.batch.isMultiFile && !string.IsNullOrEmpty(sound.SourceFilePath))
              this.tally.batch.indexedDataSnapshot.TryGetValue(sound.SourceFilePath, out pi);
            if (pi == null)
              pi = this.tally.batch.currentPckInfoSnapshot;
            if (pi == null)
              return;
            // A FileId missing from the package's embedded files skips the sound without counting
            // it as failed.
            int emb = pi.EmbeddedFiles.FindIndex((PckEmbeddedFile e) => e.FileId == sound.FileId);
            if (emb < 0)
              return;
            string wemPath = Path.Combine(tempDir, $"{sound.FileId}.wem");
            string wavPath = Path.Combine(tempDir, $"{sound.FileId}.wav");
            PckEmbeddedFile embeddedInfo = pi.EmbeddedFiles[emb];
            // Seeks to the entry's Offset and copies Size bytes into a standalone .wem file for
            // the decoder.
            using (FileStream fs = new FileStream(currentSourcePck, FileMode.Open,
            FileAccess.Read, FileShare.Read))
            {
              fs.Seek(embeddedInfo.Offset, SeekOrigin.Begin);
              byte[] data = new byte[(int) embeddedInfo.Size];
              await fs.ReadAsync(data, 0, (int) embeddedInfo.Size, this.tally.batch.ct);
              await File.WriteAllBytesAsync(wemPath, data, this.tally.batch.ct);
            }
            // The decoder writes to wavPath; its returned string is only checked for null below.
            string result =
            await this.tally.batch.viewModel._vgmStream.DecodeToWavAsync(wemPath,
            1, wavPath, this.tally.batch.ct);
            try
            {
              // The .wem is no longer needed once decoded, and deletion errors are ignored so a
              // locked temp file cannot fail the item.
              File.Delete(wemPath);
            }
            catch {}
            // A null result or a missing WAV drops the item instead of queuing it.
            if (result != null && File.Exists(wavPath))
              await channel.Writer.WriteAsync((sound, wavPath, i), this.tally.batch.ct);
          }
          catch (OperationCanceledException)
          {
            // Cancellation and any other per-item error drop that sound without adding to
            // failedCount.
            return;
          }
          catch
          {
            return;
          }
          finally
          {
            // Released in finally so a skipped or failed item still frees its slot.
            decodeSemaphore.Release();
          }
        }));
      }
      finally
      {
        // Completing the writer, even after cancellation or an exception, lets each worker's
        // ReadAllAsync loop end once the channel is drained.
        channel.Writer.Complete();
      }
    }
    internal Task StartWorker (int workerId)
    {
      // Every worker runs the same TranscribeQueuedAsync delegate, created once and cached;
      // parallelism comes from several workers reading the one channel.
      return System.Threading.Tasks.Task.Run(this.cachedTranscribeQueued ?? (this.cachedTranscribeQueued = this.TranscribeQueuedAsync), this
      .tally.batch.ct);
    }
    internal async System.Threading.Tasks.Task
    TranscribeQueuedAsync ()
    {
      // The channel hands each tuple to exactly one worker.
      await foreach (var (sound, wavPath, i) in
      this.channel.Reader.ReadAllAsync(this.tally.batch.ct))
      {
        // TranscribeItem holds the values the posted progress callback reads, so the text reflects
        // this item even after the loop moves on.
        TranscribeItem item = new TranscribeItem()
        {
          owner = this
        };
        item.sound = sound;
        item.i = i;
        this.tally.batch.ct.ThrowIfCancellationRequested();
        item.soundName = item.sound.Name;
        Avalonia.Threading.Dispatcher.UIThread.Post(item.ShowProgress);
        try
        {
          SoundFactory.Services.TranscriptionResult transcriptionResult =
          await this.tally.batch.viewModel._transcribeService.
          TranscribeAsync(wavPath, this.tally.batch.promptHint, this.tally.batch.ct);
          try
          {
            // The WAV is removed as soon as transcription returns, whatever the outcome.
            File.Delete(wavPath);
          }
          catch {}
          // Unsuccessful or blank transcripts count as failures and write no label.
          if (!transcriptionResult.Success ||
          string.IsNullOrWhiteSpace(transcriptionResult.Text))
          {
            lock (this.counterLock)
              ++this.failedCount;
            continue;
          }
          // With LLM post-processing on, the hallucination flag is not checked here but passed to
          // the LLM, and the item counts as a success once the task starts, before any label
          // exists.
          if (SoundFactory.Services.LlmPostProcessService.IsEnabled)
          {
            LlmWork capturedVars = new LlmWork();
            capturedVars.item = item;
            capturedVars.capturedSound = capturedVars.item.sound;
            capturedVars.capturedResult = transcriptionResult;
            // The LLM task runs in the background, so this worker moves straight to the next WAV.
            Task task = Task.Run(capturedVars.PostProcessAsync, this.tally.batch.ct);
            lock (this.pendingLlmTasks)
            {
              this.pendingLlmTasks.Add(task);
              // Completed tasks are pruned only once more than 30 are tracked, so the list keeps
              // unfinished tasks without growing with every item.
              if (this.pendingLlmTasks.Count > 30)
                this.pendingLlmTasks.RemoveAll(t => t.IsCompleted);
            }
            lock (this.counterLock)
              ++this.successCount;
          }
          else
          {
            LabelApply capturedVars = new LabelApply();
            capturedVars.item = item;
            // Without the LLM, a transcript flagged as hallucination is discarded and counted as
            // failed.
            if (transcriptionResult.IsHallucination)
            {
              lock (this.counterLock)
                ++this.failedCount;
              continue;
            }
            capturedVars.label = transcriptionResult.Text.Trim();
            // The Name change is posted to the UI thread, while the override store is updated from
            // this worker thread.
            Avalonia.Threading.Dispatcher.UIThread.Post(capturedVars.ApplyLabel);
            // Index-resolved sounds get a label keyed by IndexId with FileId attached; every sound
            // also gets one keyed by FileId.
            if (capturedVars.item.sound.IsIndexResolved)
              this.tally.batch.viewModel._labelOverrides.SetLabel(capturedVars.item.sound.IndexId,
              capturedVars.label, new uint?(capturedVars.item.sound.FileId));
            this.tally.batch.viewModel._labelOverrides.SetLabelByFileId(capturedVars.item.sound.FileId,
            capturedVars.label);
            lock (this.counterLock)
              ++this.successCount;
          }
          int labeledSoFar;
          lock (this.counterLock)
            labeledSoFar = this.successCount;
          // Saves when the success count read here is a multiple of 10, e.g. after the 10th or
          // 20th labeled sound, so long batches persist progress periodically.
          if (labeledSoFar % 10 == 0)
            this.tally.batch.viewModel._labelOverrides.Save();
        }
        catch (OperationCanceledException)
        {
          // Cancellation is rethrown so the worker ends; other errors below fail only the current
          // item.
          throw;
        }
        catch
        {
          lock (this.counterLock)
            ++this.failedCount;
          try
          {
            // The WAV may still exist if transcription threw before the earlier delete.
            File.Delete(wavPath);
          }
          catch {}
        }
      }
    }
    internal void ShowFinishingStatus ()
    {
      this.tally.batch.viewModel.TranscribingStatusText =
      $"🎤 Finishing AI post-processing ({this.remainingLlm.Length} remaining)...";
    }
    internal void ShowCompletionStatus ()
    {
      // Raised explicitly so bindings re-read the override count after the store changed outside
      // view-model properties.
      this.tally.batch.viewModel.OnPropertyChanged("LabelOverrideCount");
      this.tally.batch.viewModel.IsTranscribing = false;
      this.tally.batch.viewModel.TranscribingStatusText = "";
      // The summary combines the tally counts with the skipNote and parallelNote suffixes, then an
      // integrity sweep runs.
      this.tally.batch.viewModel.StatusText =
      $"✓ Transcription complete: {this.tally.success} labeled, {this.tally.failed} failed out of {this.tally.batch.toTranscribe.Count}{skipNote}{parallelNote}";
      this.tally.batch.viewModel.RunIntegritySweep();
    }
  }

  private sealed class TranscribeItem
  {
    public int i;
    public SoundEntry sound;
    public string soundName;
    public TranscribeWorkers owner;
    internal void ShowProgress ()
    {
      // Position is 1-based: index 0 in a 50-sound batch reads "1/50", followed by the name and
      // the parallelism factor.
      this.owner.tally.batch.viewModel.TranscribingStatusText =
      $"🎤 {this.i + 1}/{this.owner.tally.batch.toTranscribe.Count}: {this.soundName} (×{this.owner.whisperParallelism})";
    }
  }

  /// <summary>
  /// Carries one transcript into background LLM refinement; the sound and result are captured when
  /// the task is dispatched.
  /// </summary>
  private sealed class LlmWork
  {
    public SoundEntry capturedSound;
    public SoundFactory.Services.TranscriptionResult capturedResult;
    public TranscribeItem item;
    internal async System.Threading.Tasks.Task
    PostProcessAsync ()
    {
      try
      {
        System.Collections.Generic.List<string> labeledNeighbors = new System.Collections.Generic.List<string>();
        // Context is the names of up to three sounds either side in batch order, skipping the
        // sound itself and blank names; index 1 in a 10-item batch scans indices 0 to 4.
        int idx = this.item.owner.tally.batch.toTranscribe.IndexOf(this.capturedSound);
        if (idx >= 0)
        {
          for (int di = Math.Max(0, idx - 3); di <= Math.Min(this.item.owner
          .tally.batch.toTranscribe.Count - 1, idx + 3); ++di)
          {
            if (di != idx &&
            !string.IsNullOrWhiteSpace(this.item.owner.tally.batch.toTranscribe[di].Name))
              labeledNeighbors.Add(this.item.owner.tally.batch.toTranscribe[di].Name);
          }
        }
        // Duration is taken as the latest segment end, or 0 when no segments came back.
        SoundFactory.Services.LlmPostProcessResult
        llmResult = await SoundFactory.Services.LlmPostProcessService.PostProcessAsync(new SoundFactory.Services.LlmPostProcessRequest
        {
          WhisperText = this.capturedResult.Text,
          AudioDurationSec = this.capturedResult.Segments.Count > 0 ? this.capturedResult.Segments.Max(s => s.End.TotalSeconds) : 0,
          WhisperConfidence = this.capturedResult.Confidence,
          FlaggedAsHallucination = this.capturedResult.IsHallucination,
          RosterNames = this.item.owner.rosterNamesForLlm,
          NeighborLabels = labeledNeighbors,
          SourcePckName = Path.GetFileNameWithoutExtension(this.item.owner.tally.batch.
          currentFilePath ?? ""),
          IndexId = this.capturedSound.IndexId
        }, this.item.owner.tally.batch.ct);
        // A non-speech verdict leaves the sound's name and overrides untouched.
        if (llmResult?.IsNonSpeech == true)
          return;
        // A blank LLM label falls back to the trimmed Whisper text.
        string finalLabel = !string.IsNullOrWhiteSpace(llmResult?.Label) ? llmResult.Label :
        this.capturedResult.Text.Trim();
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
          this.capturedSound.Name = finalLabel;
          this.capturedSound.RefreshName();
        });
        if (this.capturedSound.IsIndexResolved)
          this.item.owner.tally.batch.viewModel._labelOverrides.SetLabel(this.capturedSound.IndexId,
          finalLabel, new uint?(this.capturedSound.FileId));
        this.item.owner.tally.batch.viewModel._labelOverrides.SetLabelByFileId(this.capturedSound.FileId,
        finalLabel);
      }
      catch (Exception)
      {
        // LLM call failed — keep the Whisper text as-is
        string fallback = this.capturedResult.Text.Trim();
        // Any failure, cancellation included, still applies the raw Whisper text the same way the
        // non-LLM path does.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
          this.capturedSound.Name = fallback;
          this.capturedSound.RefreshName();
        });
        if (this.capturedSound.IsIndexResolved)
          this.item.owner.tally.batch.viewModel._labelOverrides.SetLabel(this.capturedSound.IndexId,
          fallback, new uint?(this.capturedSound.FileId));
        this.item.owner.tally.batch.viewModel._labelOverrides.SetLabelByFileId(this.capturedSound.
        FileId, fallback);
      }
    }
  }

  private sealed class LabelApply
  {
    public string label;
    public TranscribeItem item;
    internal void ApplyLabel ()
    {
      // Runs on the UI thread via Dispatcher.Post; RefreshName follows the Name change.
      this.item.sound.Name = this.label;
      this.item.sound.RefreshName();
    }
  }

  private sealed partial class PckInfoLoad
  {
    public string filePath;
    public CancellationToken ct;
    public MainViewModel viewModel;
    public System.Collections.Generic.List<SoundEntry> skeletonEntries;
    public PckFileInfo pckInfo;
    public Action cachedApply;
    internal PckFileInfo ParsePck ()
    {
      return SoundFactory.Services.WwisePckService.ParsePck(this.filePath);
    }
    internal void ApplyParsedInfo ()
    {
      // A repeated FileId overwrites the earlier entry in the lookup.
      System.Collections.Generic.Dictionary<uint, PckEmbeddedFile> lookup =
      new System.Collections.Generic.Dictionary<uint, PckEmbeddedFile>();
      foreach (PckEmbeddedFile file in this.pckInfo.EmbeddedFiles)
        lookup[file.FileId] = file;
      foreach (SoundEntry sound in this.skeletonEntries)
      {
        PckEmbeddedFile file;
        if (lookup.TryGetValue(sound.FileId, out file))
        {
          // Only positive or non-empty parsed values overwrite, so skeleton values are kept when
          // the package lacks them.
          if (file.SampleRate > 0)
            sound.SampleRate = file.SampleRate;
          if (file.Channels > 0)
            sound.Channels = file.Channels;
          if (!string.IsNullOrEmpty(file.Codec))
            sound.Codec = file.Codec;
        }
      }
      this.viewModel.OnPropertyChanged("Sounds");
      // Metadata is loaded after the technical fields are filled, then applied to the sounds.
      this.viewModel._currentMetadata = SoundFactory.Services.PckMetadataService.Load(this.filePath);
      this.viewModel.ApplyMetadataToSounds();
      // Counts names not starting with "Sound " or "Music ID "; e.g. "Sound 12" is not counted,
      // "Footstep" is.
      int namedCount = this.skeletonEntries.Count(e => !e.Name.StartsWith("Sound ") &&
      !e.Name.StartsWith("Music ID "));
      this.viewModel.StatusText =
      $"Loaded {this.viewModel.Sounds.Count} sound(s) from {this.viewModel.CurrentFileName} • {namedCount} named";
      this.viewModel.RunIntegritySweep();
    }
  }
}
