/*
 * Decodes image bytes into a bitmap and runs Windows Runtime OCR on it, returning the trimmed
 * non-empty text lines together with the recognizer's language tag. Wait turns each WinRT async
 * step into a blocking call by waiting on a completion callback for up to two minutes and
 * rethrowing any failure. One lock serializes all calls. CreateEngine prefers an installed Chinese
 * recognizer and falls back to the user profile languages.
 */
using System;
using System.Linq;
using System.Threading;
using Windows.Foundation;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;

namespace Dorvadex {
internal static class LocalOcrEngine {
    private static readonly object Sync = new object();

    public static string[] RecognizeLines(byte[] imageBytes, out string languageTag) {
        lock (Sync) {
            languageTag = "";
            InMemoryRandomAccessStream ras = new InMemoryRandomAccessStream();
            SoftwareBitmap bitmap = null;
            try {
                using (DataWriter writer = new DataWriter(ras)) {
                    writer.WriteBytes(imageBytes);
                    Wait(writer.StoreAsync());
                    Wait(writer.FlushAsync());
                    // Detaching keeps ras open when the writer is disposed, so the decoder can
                    // still read it.
                    writer.DetachStream();
                }
                // Writing leaves the position at the end, so the stream is rewound before the
                // decoder reads it.
                ras.Seek(0);
                BitmapDecoder decoder = Wait(BitmapDecoder.CreateAsync(ras));
                // The image is decoded to Bgra8 with EXIF orientation applied, so rotated photos
                // are upright before recognition.
                bitmap = Wait(decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, new BitmapTransform(), ExifOrientationMode.RespectExifOrientation, ColorManagementMode.DoNotColorManage));
                OcrEngine engine = CreateEngine();
                if (engine == null) {
                    // Reached only when neither a Chinese engine nor a profile-language engine
                    // could be created.
                    throw new InvalidOperationException("No OCR language available.");
                }
                languageTag = engine.RecognizerLanguage != null ? engine.RecognizerLanguage.LanguageTag : "";
                OcrResult result = Wait(engine.RecognizeAsync(bitmap));
                return result.Lines
                    .Select(line => line == null ? "" : (line.Text ?? "").Trim())
                    .Where(text => text.Length > 0)
                    .ToArray();
            } finally {
                if (bitmap != null) {
                    bitmap.Dispose();
                }
                try {
                    ras.Dispose();
                } catch {
                }
            }
        }
    }

    private static OcrEngine CreateEngine() {
        try {
            // The first recognizer whose tag starts with "zh" is used, for example zh-Hans or
            // zh-Hant. Exceptions here are swallowed so that the profile-language path still runs.
            Language chinese = OcrEngine.AvailableRecognizerLanguages.FirstOrDefault(language => language != null && language.LanguageTag != null && language.LanguageTag.StartsWith("zh", StringComparison.OrdinalIgnoreCase));
            if (chinese != null) {
                OcrEngine engine = OcrEngine.TryCreateFromLanguage(chinese);
                if (engine != null) {
                    return engine;
                }
            }
        } catch {
        }
        return OcrEngine.TryCreateFromUserProfileLanguages();
    }

    /// <summary>
    /// Blocks until the operation reports through Completed or until 120000 ms (two minutes) pass.
    /// A status other than Completed, such as Error or Canceled, becomes an
    /// InvalidOperationException that names the status. An exception from GetResults is captured
    /// and rethrown on the calling thread.
    /// </summary>
    private static T Wait<T>(IAsyncOperation<T> operation) {
        if (operation == null) {
            throw new InvalidOperationException("OCR 组件初始化失败。");
        }
        ManualResetEvent completed = new ManualResetEvent(false);
        Exception error = null;
        T result = default(T);
        operation.Completed = delegate (IAsyncOperation<T> asyncInfo, AsyncStatus status) {
            try {
                if (status == AsyncStatus.Completed) {
                    result = asyncInfo.GetResults();
                } else {
                    error = new InvalidOperationException("OCR async failed: " + status);
                }
            } catch (Exception exception) {
                error = exception;
            } finally {
                completed.Set();
            }
        };
        if (!completed.WaitOne(120000)) {
            throw new TimeoutException("OCR 识别超时。");
        }
        if (error != null) {
            throw error;
        }
        return result;
    }
}
}
