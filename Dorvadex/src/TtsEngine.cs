/*
 * Turns text into WAV bytes with System.Speech and keeps the results in a bounded in-memory cache
 * keyed by language and text. All work runs under one lock, so a single shared synthesizer serves
 * callers one at a time, and SelectVoice picks a voice before each utterance. The first synthesis
 * exception marks the engine unavailable for the rest of the process, and from then on only cached
 * audio is returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Speech.Synthesis;

namespace Dorvadex {
internal static class TtsEngine {
    private static readonly object Sync = new object();
    /// <summary>
    /// Keys are the trimmed language, a "|", then the untrimmed text, so "en-US|hi" and "en-US| hi"
    /// are separate entries even though both speak the trimmed "hi".
    /// </summary>
    private static readonly Dictionary<string, byte[]> Cache = new Dictionary<string, byte[]>(StringComparer.Ordinal);
    private static SpeechSynthesizer synthesizer;
    /// <summary>
    /// Set on any synthesis exception and never cleared, so uncached requests then return null
    /// without retrying.
    /// </summary>
    private static bool unavailable;
    private const int MaxCacheEntries = 400;

    public static byte[] Synthesize(string text, string language) {
        if (string.IsNullOrWhiteSpace(text)) {
            return null;
        }
        string key = (language ?? "en-US").Trim() + "|" + text;
        lock (Sync) {
            byte[] cached;
            if (Cache.TryGetValue(key, out cached)) {
                return cached;
            }
            if (unavailable) {
                return null;
            }
            try {
                if (synthesizer == null) {
                    synthesizer = new SpeechSynthesizer();
                    synthesizer.Rate = 0;
                }
                SelectVoice(synthesizer, language);
                using (MemoryStream stream = new MemoryStream()) {
                    synthesizer.SetOutputToWaveStream(stream);
                    synthesizer.Speak(text.Trim());
                    // Output is detached before the using block disposes the stream, so the shared
                    // synthesizer is not left pointing at a disposed stream.
                    synthesizer.SetOutputToNull();
                    byte[] wav = stream.ToArray();
                    // Output of 44 bytes or fewer, the size of a bare RIFF/WAVE header, counts as
                    // no audio and is neither cached nor returned.
                    if (wav != null && wav.Length > 44) {
                        // The whole cache is emptied when it is full rather than evicting single
                        // entries, so the 401st distinct request starts from an empty cache.
                        if (Cache.Count >= MaxCacheEntries) {
                            Cache.Clear();
                        }
                        Cache[key] = wav;
                        return wav;
                    }
                }
            } catch {
                unavailable = true;
                try {
                    if (synthesizer != null) {
                        synthesizer.Dispose();
                    }
                } catch {
                }
                synthesizer = null;
            }
            return null;
        }
    }

    /// <summary>
    /// Tries an enabled voice whose culture equals the tag exactly, then one whose culture starts
    /// with its first two letters, then the first enabled voice. For example, "zh-TW" with only
    /// zh-CN installed selects zh-CN. Tags shorter than two characters become en-US, and with no
    /// enabled voices the current voice is kept.
    /// </summary>
    private static void SelectVoice(SpeechSynthesizer synthesizer, string language) {
        string normalized = (language ?? "en-US").Trim();
        if (normalized.Length < 2) {
            normalized = "en-US";
        }
        string prefix = normalized.Substring(0, 2).ToLowerInvariant();
        List<InstalledVoice> enabled = new List<InstalledVoice>();
        foreach (InstalledVoice voice in synthesizer.GetInstalledVoices()) {
            if (voice.Enabled) {
                enabled.Add(voice);
            }
        }
        if (enabled.Count == 0) {
            return;
        }
        foreach (InstalledVoice voice in enabled) {
            string culture = voice.VoiceInfo.Culture != null ? voice.VoiceInfo.Culture.Name : string.Empty;
            if (culture.Equals(normalized, StringComparison.OrdinalIgnoreCase)) {
                synthesizer.SelectVoice(voice.VoiceInfo.Name);
                return;
            }
        }
        foreach (InstalledVoice voice in enabled) {
            string culture = voice.VoiceInfo.Culture != null ? voice.VoiceInfo.Culture.Name : string.Empty;
            if (culture.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) {
                synthesizer.SelectVoice(voice.VoiceInfo.Name);
                return;
            }
        }
        synthesizer.SelectVoice(enabled[0].VoiceInfo.Name);
    }
}
}
