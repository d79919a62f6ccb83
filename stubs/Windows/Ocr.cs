/*
 * Stand-in for the Windows Runtime's text recognition (Windows.Media.Ocr) and language tags
 * (Windows.Globalization), which Mono does not have. Recognition hands on to the tesseract
 * command: its installed languages are the recognizer languages (chi_sim as zh-Hans, eng as
 * en-US), and each line it reads is one OcrLine. Only the members that LocalOcrEngine uses are
 * here.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Text;
using Windows.Foundation;
using Windows.Globalization;
using Windows.Graphics.Imaging;

namespace Windows.Globalization {
public sealed class Language {
    public Language(string languageTag) {
        LanguageTag = languageTag;
    }

    public string LanguageTag { get; private set; }
}
}

namespace Windows.Media.Ocr {
public sealed class OcrEngine {
    /// <summary>
    /// Tesseract's language names and the tags they are recognizer languages for.
    /// </summary>
    private static readonly Dictionary<string, string> Tags = new Dictionary<string, string> {
        { "chi_sim", "zh-Hans" },
        { "eng", "en-US" }
    };
    private readonly string tesseractLanguage;

    private OcrEngine(string tesseractLanguage) {
        this.tesseractLanguage = tesseractLanguage;
        RecognizerLanguage = new Language(Tags[tesseractLanguage]);
    }

    public Language RecognizerLanguage { get; private set; }

    /// <summary>
    /// Empty when tesseract is not installed.
    /// </summary>
    public static IReadOnlyList<Language> AvailableRecognizerLanguages {
        get {
            List<Language> languages = new List<Language>();
            foreach (string installed in InstalledTesseractLanguages()) {
                languages.Add(new Language(Tags[installed]));
            }
            return languages;
        }
    }

    public static OcrEngine TryCreateFromLanguage(Language language) {
        foreach (string installed in InstalledTesseractLanguages()) {
            if (string.Equals(Tags[installed], language.LanguageTag, StringComparison.OrdinalIgnoreCase)) {
                return new OcrEngine(installed);
            }
        }
        return null;
    }

    /// <summary>
    /// The engine for the current UI culture's language, or null when it is not installed.
    /// </summary>
    public static OcrEngine TryCreateFromUserProfileLanguages() {
        string profileLanguage = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        foreach (string installed in InstalledTesseractLanguages()) {
            if (Tags[installed].StartsWith(profileLanguage + "-", StringComparison.OrdinalIgnoreCase)) {
                return new OcrEngine(installed);
            }
        }
        return null;
    }

    public IAsyncOperation<OcrResult> RecognizeAsync(SoftwareBitmap bitmap) {
        return new FinishedOperation<OcrResult>(delegate {
            string imagePath = Path.GetTempFileName();
            try {
                bitmap.Image.Save(imagePath, ImageFormat.Png);
                List<OcrLine> lines = new List<OcrLine>();
                foreach (string line in RunTesseract("\"" + imagePath + "\" stdout -l " + tesseractLanguage).Split('\n', '\f')) {
                    if (line.Trim().Length > 0) {
                        lines.Add(new OcrLine(line.Trim()));
                    }
                }
                return new OcrResult(lines);
            } finally {
                File.Delete(imagePath);
            }
        });
    }

    private static List<string> InstalledTesseractLanguages() {
        List<string> installed = new List<string>();
        string listing;
        try {
            listing = RunTesseract("--list-langs");
        } catch (Win32Exception) {
            return installed;
        }
        // The first line names the folder, then one language a line.
        foreach (string line in listing.Split('\n')) {
            if (Tags.ContainsKey(line.Trim())) {
                installed.Add(line.Trim());
            }
        }
        return installed;
    }

    private static string RunTesseract(string arguments) {
        ProcessStartInfo startInfo = new ProcessStartInfo("tesseract", arguments);
        startInfo.UseShellExecute = false;
        startInfo.RedirectStandardOutput = true;
        startInfo.RedirectStandardError = true;
        startInfo.StandardOutputEncoding = Encoding.UTF8;
        using (Process process = Process.Start(startInfo)) {
            process.ErrorDataReceived += delegate { };
            process.BeginErrorReadLine();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            if (process.ExitCode != 0) {
                throw new InvalidOperationException("tesseract failed with exit code " + process.ExitCode + ".");
            }
            return output;
        }
    }
}

public sealed class OcrResult {
    internal OcrResult(IReadOnlyList<OcrLine> lines) {
        Lines = lines;
    }

    public IReadOnlyList<OcrLine> Lines { get; private set; }
}

public sealed class OcrLine {
    internal OcrLine(string text) {
        Text = text;
    }

    public string Text { get; private set; }
}
}
