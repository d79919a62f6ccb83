/*
 * Calls the Vosk C API through P/Invoke to transcribe raw PCM, either freely or limited to a
 * phrase list. Models load lazily by name from asr under the application base directory and are
 * cached for the whole process. Each name is attempted only once, so a missing folder is not
 * looked for again until restart. Each call creates a recognizer, feeds it the whole buffer, reads
 * the "text" field of the final JSON result and frees the recognizer in finally. Missing models,
 * DLLs or entry points give Unavailable, while empty results and other errors give NoMatch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;

namespace Dorvadex {
internal enum VoskAsrStatus {
    Recognized,
    NoMatch,
    Unavailable
}

// P/Invoke 通过 libvosk.dll (vosk-api C binding) 做语音识别。
//
// 模型路径：服务运行目录下 asr/<模型名>，例如 asr/model-cn、asr/model-en。
internal static class VoskAsrEngine {
    private const string DllName = "libvosk.dll";

    /// <summary>
    /// Every buffer is declared as 16 kHz audio, and nothing here resamples audio recorded at
    /// another rate.
    /// </summary>
    private const float SampleRate = 16000.0f;

    // 每个模型一个进程级单例 (model-cn + model-en 可以同时活着)
    private static readonly object InitLock = new object();
    /// <summary>
    /// Native model handles keyed by model name. They are never freed and live for the whole
    /// process.
    /// </summary>
    private static readonly Dictionary<string, IntPtr> Models = new Dictionary<string, IntPtr>();
    /// <summary>
    /// A name that is here but not in Models was a failed attempt, and EnsureModel returns zero for
    /// it without touching the disk again.
    /// </summary>
    private static readonly HashSet<string> ModelAttempts = new HashSet<string>();

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "vosk_model_new")]
    private static extern IntPtr vosk_model_new(string modelPath);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "vosk_recognizer_new_grm")]
    private static extern IntPtr vosk_recognizer_new_grm(IntPtr modelHandle, float sampleRate, string grammarJson);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "vosk_recognizer_new")]
    private static extern IntPtr vosk_recognizer_new(IntPtr modelHandle, float sampleRate);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "vosk_recognizer_accept_waveform")]
    private static extern int vosk_recognizer_accept_waveform(IntPtr recognizer, byte[] data, int length);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "vosk_recognizer_final_result")]
    private static extern IntPtr vosk_recognizer_final_result(IntPtr recognizer);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "vosk_recognizer_free")]
    private static extern void vosk_recognizer_free(IntPtr recognizer);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "vosk_set_log_level")]
    private static extern void vosk_set_log_level(int level);

    // 按 UTF-8 读取以 0 结尾的字符串。
    private static string PtrToUtf8(IntPtr pointer) {
        if (pointer == IntPtr.Zero) {
            return null;
        }
        List<byte> bytes = new List<byte>(256);
        int offset = 0;
        while (true) {
            byte b = Marshal.ReadByte(pointer, offset++);
            if (b == 0) {
                break;
            }
            bytes.Add(b);
            // Reading stops after 65536 bytes even without a terminator, which caps the length of
            // the returned string.
            if (offset > 65536) { // guard against pathological terminator-less buffers
                break;
            }
        }
        return Encoding.UTF8.GetString(bytes.ToArray());
    }


    private static IntPtr EnsureModel(string modelName) {
        lock (InitLock) {
            IntPtr cached;
            if (Models.TryGetValue(modelName, out cached)) {
                return cached;
            }
            if (ModelAttempts.Contains(modelName)) {
                return IntPtr.Zero;
            }
            ModelAttempts.Add(modelName);
            try {
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                string modelDir = Path.Combine(baseDir, "asr", modelName);
                if (!Directory.Exists(modelDir)) {
                    return IntPtr.Zero;
                }
                vosk_set_log_level(-1);
                cached = vosk_model_new(modelDir);
                // The handle is cached even when it is zero, so later calls get zero from the
                // dictionary instead of loading again.
                Models[modelName] = cached;
            } catch {
                cached = IntPtr.Zero;
            }
            return cached;
        }
    }

    public static VoskAsrStatus RecognizeFree(byte[] pcmBytes, string modelName, out string text) {
        text = "";
        if (pcmBytes == null || pcmBytes.Length == 0) {
            return VoskAsrStatus.NoMatch;
        }
        IntPtr model = EnsureModel(modelName);
        if (model == IntPtr.Zero) {
            return VoskAsrStatus.Unavailable;
        }
        IntPtr recog = IntPtr.Zero;
        try {
            recog = vosk_recognizer_new(model, SampleRate);
            if (recog == IntPtr.Zero) {
                return VoskAsrStatus.Unavailable;
            }
            // A negative return from accept_waveform is treated as an engine failure, not as
            // silence.
            if (vosk_recognizer_accept_waveform(recog, pcmBytes, pcmBytes.Length) < 0) {
                return VoskAsrStatus.Unavailable;
            }
            // The result string belongs to the recognizer, so it is copied into managed memory
            // before finally frees the recognizer.
            IntPtr resultPtr = vosk_recognizer_final_result(recog);
            string resultJson = PtrToUtf8(resultPtr);
            if (!string.IsNullOrEmpty(resultJson)) {
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                // The final result is JSON with a "text" field, and any other keys are ignored.
                Dictionary<string, object> resultObj = serializer.Deserialize<Dictionary<string, object>>(resultJson);
                if (resultObj != null && resultObj.ContainsKey("text")) {
                    text = Convert.ToString(resultObj["text"] ?? "").Trim();
                }
            }
            return text.Length > 0 ? VoskAsrStatus.Recognized : VoskAsrStatus.NoMatch;
        } catch (DllNotFoundException) {
            return VoskAsrStatus.Unavailable;
        } catch (EntryPointNotFoundException) {
            return VoskAsrStatus.Unavailable;
        } catch {
            return VoskAsrStatus.NoMatch;
        } finally {
            if (recog != IntPtr.Zero) {
                vosk_recognizer_free(recog);
            }
        }
    }

    /// <summary>
    /// Always uses asr/model-en.
    /// </summary>
    public static VoskAsrStatus Recognize(byte[] pcmBytes, IList<string> phrases, out string text) {
        text = "";
        if (pcmBytes == null || pcmBytes.Length == 0 || phrases == null || phrases.Count == 0) {
            return VoskAsrStatus.NoMatch;
        }

        IntPtr model = EnsureModel("model-en");
        if (model == IntPtr.Zero) {
            return VoskAsrStatus.Unavailable;
        }

        IntPtr recog = IntPtr.Zero;
        try {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            // The phrases become a JSON array such as ["red apple","blue"] that limits what the
            // recognizer may output.
            string grammarJson = serializer.Serialize(phrases);

            recog = vosk_recognizer_new_grm(model, SampleRate, grammarJson);
            if (recog == IntPtr.Zero) {
                // If the grammar recognizer cannot be created, a free recognizer is used instead,
                // so the text may then fall outside the phrase list.
                recog = vosk_recognizer_new(model, SampleRate);
            }
            if (recog == IntPtr.Zero) {
                return VoskAsrStatus.Unavailable;
            }

            if (vosk_recognizer_accept_waveform(recog, pcmBytes, pcmBytes.Length) < 0) {
                return VoskAsrStatus.Unavailable;
            }

            IntPtr resultPtr = vosk_recognizer_final_result(recog);
            string resultJson = PtrToUtf8(resultPtr);
            if (!string.IsNullOrEmpty(resultJson)) {
                Dictionary<string, object> resultObj = serializer.Deserialize<Dictionary<string, object>>(resultJson);
                if (resultObj != null && resultObj.ContainsKey("text")) {
                    text = Convert.ToString(resultObj["text"] ?? "").Trim();
                }
            }
            return text.Length > 0 ? VoskAsrStatus.Recognized : VoskAsrStatus.NoMatch;
        } catch (DllNotFoundException) {
            return VoskAsrStatus.Unavailable;
        } catch (EntryPointNotFoundException) {
            return VoskAsrStatus.Unavailable;
        } catch {
            return VoskAsrStatus.NoMatch;
        } finally {
            if (recog != IntPtr.Zero) {
                vosk_recognizer_free(recog);
            }
        }
    }
}
}
