/*
 * Checks recorded WAV audio either against a list of allowed phrases (Recognize) or against
 * expected recitation text (RecognizeDictation). Recognize cleans the candidates first. For
 * English it tries a grammar-limited Vosk model on the PCM taken out of the WAV and falls back to
 * a System.Speech grammar, while other languages use System.Speech only. RecognizeDictation runs
 * free Vosk transcription for Chinese and accepts it at once if it matches the hint. Otherwise it
 * runs System.Speech dictation and prefers a matching System.Speech result, then the Vosk text,
 * then the System.Speech text. Confidence is fixed for Vosk results and comes from System.Speech
 * otherwise.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Speech.Recognition;
using System.Text;
using System.Text.RegularExpressions;

namespace Dorvadex {
internal enum AsrRecognizeStatus {
    Recognized,
    NoMatch,
    LanguageUnavailable,
    EngineUnavailable
}

internal static class LocalAsrEngine {
    private const int MaxCandidates = 300;
    private const int MaxPhraseLength = 40;
    /// <summary>
    /// System.Speech results below 0.3 are reported as NoMatch, but the heard text and its
    /// confidence are still returned.
    /// </summary>
    private const double AcceptConfidence = 0.3;

    public static AsrRecognizeStatus Recognize(byte[] wavBytes, IList<string> candidates, string lang, out string text, out double confidence) {
        text = "";
        confidence = 0;
        // Only the leading letters decide the path, so "en", "en-GB" and "EN-us" all try Vosk
        // first.
        bool isEn = (lang ?? "").Trim().ToLowerInvariant().StartsWith("en");

        List<string> phrases = SanitizeCandidates(candidates);
        if (phrases.Count == 0) {
            return AsrRecognizeStatus.NoMatch;
        }

        if (isEn) {
            string voskText;
            // ExtractWavPcm returns null for input that is not RIFF/WAVE, and Vosk then reports
            // NoMatch, which ends the call without trying System.Speech.
            VoskAsrStatus voskStatus = VoskAsrEngine.Recognize(ExtractWavPcm(wavBytes), phrases, out voskText);
            if (voskStatus == VoskAsrStatus.Recognized) {
                text = voskText;
                confidence = 0.9;
                return AsrRecognizeStatus.Recognized;
            }
            // A Vosk NoMatch is final. Only Unavailable (no model, DLL or entry point) falls
            // through to System.Speech.
            if (voskStatus == VoskAsrStatus.NoMatch) {
                return AsrRecognizeStatus.NoMatch;
            }
            RecognizerInfo englishInfo = FindRecognizer("en");
            if (englishInfo == null) {
                return AsrRecognizeStatus.LanguageUnavailable;
            }
            AsrRecognizeStatus legacyStatus = RecognizeWithSapi(englishInfo, wavBytes, phrases, out text, out confidence);
            // For English, a System.Speech grammar or engine failure is reported the same way as
            // having no English recognizer installed.
            if (legacyStatus == AsrRecognizeStatus.EngineUnavailable) {
                return AsrRecognizeStatus.LanguageUnavailable;
            }
            return legacyStatus;
        }

        // FindRecognizer treats a tag shorter than two characters as "zh". Here a missing
        // recognizer gives EngineUnavailable, not LanguageUnavailable.
        RecognizerInfo info = FindRecognizer(lang);
        if (info == null) {
            return AsrRecognizeStatus.EngineUnavailable;
        }

        return RecognizeWithSapi(info, wavBytes, phrases, out text, out confidence);
    }

    /// <summary>
    /// 背诵模式的开放词识别。中文先用 Vosk 自由识别，结果与提示文本一致即通过；
    /// 否则用 SAPI 的 DictationGrammar 再识别一次，仍不一致时返回 Vosk 的转写
    /// (较低置信度)，再退回 SAPI 的转写。
    /// </summary>
    public static AsrRecognizeStatus RecognizeDictation(byte[] wavBytes, string lang, string hint, out string text, out double confidence, out string engineName) {
        text = "";
        confidence = 0;
        engineName = "sapi-dictation";
        bool isZh = (lang ?? "").Trim().ToLowerInvariant().StartsWith("zh");

        string voskPrimary = null;
        if (isZh) {
            try {
                byte[] pcm = ExtractWavPcm(wavBytes);
                if (pcm != null && pcm.Length > 0) {
                    string voskDictText;
                    // Free transcription with asr/model-cn. Any exception just leaves voskPrimary
                    // null, so System.Speech still runs.
                    VoskAsrStatus voskDictStatus = VoskAsrEngine.RecognizeFree(pcm, "model-cn", out voskDictText);
                    if (voskDictStatus == VoskAsrStatus.Recognized && !string.IsNullOrWhiteSpace(voskDictText)) {
                        voskPrimary = CompactChineseSpaces(voskDictText.Trim());
                    }
                }
            } catch {
                voskPrimary = null;
            }
            // Confidence ladder: matching Vosk text gets 0.95, matching System.Speech text at
            // least 0.9, unmatched Vosk text 0.6, and unmatched System.Speech text its own score.
            if (!string.IsNullOrEmpty(voskPrimary) && ReciteTextMatches(voskPrimary, hint)) {
                text = voskPrimary;
                confidence = 0.95;
                engineName = "vosk-cn";
                return AsrRecognizeStatus.Recognized;
            }
        }

        RecognizerInfo info = FindRecognizer(lang);
        if (info == null) {
            // With no recognizer for the language, unmatched Vosk text is still returned at 0.6
            // rather than failing.
            if (!string.IsNullOrEmpty(voskPrimary)) {
                text = voskPrimary;
                confidence = 0.6;
                engineName = "vosk-cn";
                return AsrRecognizeStatus.Recognized;
            }
            return AsrRecognizeStatus.EngineUnavailable;
        }

        try {
            using (SpeechRecognitionEngine engine = new SpeechRecognitionEngine(info)) {
                try {
                    // DictationGrammar —— 开放词识别。
                    engine.LoadGrammar(new DictationGrammar());
                } catch {
                    if (!string.IsNullOrEmpty(voskPrimary)) {
                        text = voskPrimary;
                        confidence = 0.6;
                        engineName = "vosk-cn";
                        return AsrRecognizeStatus.Recognized;
                    }
                    return AsrRecognizeStatus.EngineUnavailable;
                }
                using (MemoryStream stream = new MemoryStream(wavBytes)) {
                    engine.SetInputToWaveStream(stream);
                    engine.InitialSilenceTimeout = TimeSpan.FromSeconds(6);
                    engine.BabbleTimeout = TimeSpan.FromSeconds(25);
                    // 背诵常停顿，端点静音给宽一点，免得把一句话词断成两半。
                    engine.EndSilenceTimeout = TimeSpan.FromMilliseconds(900);
                    engine.EndSilenceTimeoutAmbiguous = TimeSpan.FromMilliseconds(900);
                    // This is one synchronous recognition, so a pause longer than the 900 ms
                    // end-silence timeout can end it early and return only the first part of a
                    // recitation.
                    RecognitionResult result = engine.Recognize(TimeSpan.FromSeconds(25));
                    string spoken = null;
                    if (result != null && !string.IsNullOrWhiteSpace(result.Text)) {
                        spoken = CompactChineseSpaces(result.Text.Trim());
                    }
                    // The hint is checked only for Chinese. For other languages, dictation text
                    // skips this branch and is returned unchecked further down.
                    if (isZh && !string.IsNullOrEmpty(spoken) && ReciteTextMatches(spoken, hint)) {
                        text = spoken;
                        // A matching result is raised to at least 0.9, so a raw 0.42 becomes 0.9
                        // while 0.97 stays 0.97.
                        confidence = Math.Max(0.9, result.Confidence);
                        engineName = "sapi-dictation";
                        return AsrRecognizeStatus.Recognized;
                    }
                    // Unmatched Vosk text takes priority over unmatched System.Speech text.
                    if (!string.IsNullOrEmpty(voskPrimary)) {
                        text = voskPrimary;
                        confidence = 0.6;
                        engineName = "vosk-cn";
                        return AsrRecognizeStatus.Recognized;
                    }
                    if (!string.IsNullOrEmpty(spoken)) {
                        text = spoken;
                        confidence = result.Confidence;
                        engineName = "sapi-dictation";
                        return AsrRecognizeStatus.Recognized;
                    }
                    return AsrRecognizeStatus.NoMatch;
                }
            }
        } catch {
            // Any failure while creating the engine or reading the audio still returns Vosk text
            // when there is some.
            if (!string.IsNullOrEmpty(voskPrimary)) {
                text = voskPrimary;
                confidence = 0.6;
                engineName = "vosk-cn";
                return AsrRecognizeStatus.Recognized;
            }
            return AsrRecognizeStatus.EngineUnavailable;
        }
    }

    /// <summary>把识别文本与提示中以分号分隔的各条文本逐一做规范化比较，
    /// 任一条完全一致即通过。</summary>
    private static bool ReciteTextMatches(string spoken, string hint) {
        // Both the full-width "；" and the ASCII ";" separate alternatives, and empty alternatives
        // are skipped. For example, spoken "当我想哭的时候。" matches the hint "床前明月光；当我想哭的时候" through its
        // second part, because punctuation is dropped from both sides.
        if (string.IsNullOrWhiteSpace(spoken) || string.IsNullOrWhiteSpace(hint)) {
            return false;
        }
        string canonical = ReciteCompareKey(spoken);
        if (canonical.Length == 0) {
            return false;
        }
        foreach (string part in hint.Split(new char[] { '；', ';' }, StringSplitOptions.RemoveEmptyEntries)) {
            string expected = ReciteCompareKey(part);
            if (expected.Length > 0 && canonical == expected) {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// NFKC folds full-width letters and digits to their ASCII forms. Then only ideographs and
    /// letters or digits are kept, and they are lowercased. So "Hello, World！" and "helloworld"
    /// give the same key.
    /// </summary>
    private static string ReciteCompareKey(string value) {
        string normalized;
        try {
            normalized = (value ?? "").Normalize(NormalizationForm.FormKC);
        } catch {
            // String.Normalize throws on invalid code points such as lone surrogates, and then the
            // raw text is filtered as is.
            normalized = value ?? "";
        }
        StringBuilder sb = new StringBuilder(normalized.Length);
        foreach (char c in normalized) {
            if ((c >= '一' && c <= '鿿') || Char.IsLetterOrDigit(c)) {
                sb.Append(Char.ToLowerInvariant(c));
            }
        }
        return sb.ToString();
    }

    /// <summary>SAPI 因为建模习惯会在相邻汉字之间加空格（"当我想哭的时候" 会
    /// 被吐成 "当 我 想 哭 的 时 候"），这种空格只会让客户端的匹配文案变脏；
    /// 这里把两侧都是汉字的空格压掉，保留它在和数字/英文之间的空格。</summary>
    private static string CompactChineseSpaces(string value) {
        if (string.IsNullOrEmpty(value)) {
            return value;
        }
        // Only spaces and tabs with an ideograph on both sides are removed, so both spaces in "第 3
        // 课" are kept because a digit sits between them.
        string pass = Regex.Replace(value, @"(?<=[\u4e00-\u9fff])[ \t]+(?=[\u4e00-\u9fff])", "");
        // 汉字与其后中文标点之间的空格也压掉。
        pass = Regex.Replace(pass, @"(?<=[\u4e00-\u9fff])[ \t]+(?=[，。！？；：、…—""''（）《》【】])", "");
        return pass;
    }

    /// <summary>
    /// Builds a one-of grammar from the phrases, so any accepted text is one of them. A failure to
    /// build or load the grammar, or any later exception, maps to EngineUnavailable, and an empty
    /// result maps to NoMatch.
    /// </summary>
    private static AsrRecognizeStatus RecognizeWithSapi(RecognizerInfo recognizerInfo, byte[] wavBytes, List<string> phrases, out string text, out double confidence) {
        text = "";
        confidence = 0;
        try {
            using (SpeechRecognitionEngine engine = new SpeechRecognitionEngine(recognizerInfo)) {
                Grammar grammar;
                try {
                    grammar = new Grammar(new GrammarBuilder(new Choices(phrases.ToArray())));
                    engine.LoadGrammar(grammar);
                } catch {
                    return AsrRecognizeStatus.EngineUnavailable;
                }

                using (MemoryStream stream = new MemoryStream(wavBytes)) {
                    engine.SetInputToWaveStream(stream);
                    engine.InitialSilenceTimeout = TimeSpan.FromSeconds(6);
                    engine.BabbleTimeout = TimeSpan.FromSeconds(20);
                    RecognitionResult result = engine.Recognize(TimeSpan.FromSeconds(20));
                    if (result == null || string.IsNullOrWhiteSpace(result.Text)) {
                        return AsrRecognizeStatus.NoMatch;
                    }
                    confidence = result.Confidence;
                    if (result.Confidence < AcceptConfidence) {
                        text = result.Text;
                        return AsrRecognizeStatus.NoMatch;
                    }
                    text = result.Text.Trim();
                    return AsrRecognizeStatus.Recognized;
                }
            }
        } catch {
            return AsrRecognizeStatus.EngineUnavailable;
        }
    }

    private static byte[] ExtractWavPcm(byte[] wavBytes) {
        if (wavBytes == null || wavBytes.Length <= 44) {
            return null;
        }
        // The "RIFF" tag must be at offset 0 and "WAVE" at offset 8, otherwise null is returned.
        bool hasRiff = Encoding.ASCII.GetString(wavBytes, 0, 4) == "RIFF";
        bool hasWave = Encoding.ASCII.GetString(wavBytes, 8, 4) == "WAVE";
        if (!hasRiff || !hasWave) {
            return null;
        }
        // Walks the chunks after the 12-byte RIFF header. Each chunk is a 4-byte id, a 4-byte size
        // and a payload padded to an even length. For example, a 16-byte "fmt " chunk at 12 puts
        // the next chunk at 12+8+16=36, so its data starts at 44.
        int pos = 12;
        while (pos + 8 <= wavBytes.Length) {
            string chunkId = Encoding.ASCII.GetString(wavBytes, pos, 4);
            int chunkSize = BitConverter.ToInt32(wavBytes, pos + 4);
            if (chunkId == "data") {
                // The declared size is read unsigned and clipped to the bytes actually present, so
                // a header that claims more than the file holds (a streamed WAV's 0xFFFFFFFF among
                // them) still yields the samples that exist.
                int length = (int)Math.Min((uint)chunkSize, (uint)(wavBytes.Length - pos - 8));
                if (length <= 0) {
                    return null;
                }
                byte[] pcm = new byte[length];
                Buffer.BlockCopy(wavBytes, pos + 8, pcm, 0, length);
                return pcm;
            }
            // An odd chunk size adds one pad byte before the next chunk id.
            pos += 8 + chunkSize + (chunkSize & 1);
        }
        return null;
    }

    /// <summary>
    /// Compares the first two letters of each lowercased culture with the tag. A culture
    /// containing, for example, "zh-" is returned at once. Otherwise the last prefix match is kept,
    /// and null is returned if enumerating installed recognizers throws.
    /// </summary>
    private static RecognizerInfo FindRecognizer(string lang) {
        string want = (lang ?? "").Trim().ToLowerInvariant();
        if (want.Length < 2) {
            want = "zh";
        }
        want = want.Substring(0, 2);

        IList<RecognizerInfo> recognizers;
        try {
            recognizers = SpeechRecognitionEngine.InstalledRecognizers();
        } catch {
            return null;
        }

        RecognizerInfo fallback = null;
        foreach (RecognizerInfo info in recognizers) {
            string culture = info.Culture != null ? info.Culture.Name.ToLowerInvariant() : "";
            if (culture.StartsWith(want, StringComparison.Ordinal)) {
                fallback = info;
                if (culture.Contains(want + "-")) {
                    return info;
                }
            }
        }
        return fallback;
    }

    /// <summary>
    /// Keeps letters and digits, turns spaces and tabs into single spaces and drops everything
    /// else. For example, "Good-morning!" becomes "Goodmorning" and " red\tapple " becomes "red
    /// apple". Empty results, results over 40 characters and exact duplicates are skipped, and the
    /// list stops at 300 phrases.
    /// </summary>
    private static List<string> SanitizeCandidates(IList<string> candidates) {
        List<string> phrases = new List<string>();
        HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
        if (candidates == null) {
            return phrases;
        }
        foreach (string raw in candidates) {
            if (string.IsNullOrWhiteSpace(raw)) {
                continue;
            }
            StringBuilder cleaned = new StringBuilder(raw.Length);
            foreach (char ch in raw) {
                if (Char.IsLetterOrDigit(ch)) {
                    cleaned.Append(ch);
                } else if (ch == ' ' || ch == '\t') {
                    cleaned.Append(' ');
                }
            }
            string phrase = cleaned.ToString();
            phrase = Regex.Replace(phrase, @"\s+", " ").Trim();
            if (phrase.Length == 0 || phrase.Length > MaxPhraseLength) {
                continue;
            }
            if (!seen.Add(phrase)) {
                continue;
            }
            phrases.Add(phrase);
            if (phrases.Count >= MaxCandidates) {
                break;
            }
        }
        return phrases;
    }
}
}
