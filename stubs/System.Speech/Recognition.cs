/*
 * Stand-in for Windows' speech recognition (System.Speech.Recognition), handing on to
 * pocketsphinx_continuous from Debian's pocketsphinx. Each model folder under
 * /usr/share/pocketsphinx/model is one installed recognizer (en-us is en-US). A Choices grammar
 * becomes a JSGF grammar of its phrases and DictationGrammar uses the model's language model. The
 * wave stream is read as 16 kHz mono 16-bit WAV. Only the members that LocalAsrEngine uses are
 * here.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Text;

namespace System.Speech.Recognition {
public class SpeechRecognitionEngine : IDisposable {
    private const string ModelRoot = "/usr/share/pocketsphinx/model";
    private readonly RecognizerInfo recognizer;
    private Grammar grammar;
    private Stream input;

    public SpeechRecognitionEngine(RecognizerInfo recognizerInfo) {
        recognizer = recognizerInfo;
    }

    public TimeSpan InitialSilenceTimeout { get; set; }
    public TimeSpan BabbleTimeout { get; set; }
    public TimeSpan EndSilenceTimeout { get; set; }
    public TimeSpan EndSilenceTimeoutAmbiguous { get; set; }

    public static ReadOnlyCollection<RecognizerInfo> InstalledRecognizers() {
        List<RecognizerInfo> recognizers = new List<RecognizerInfo>();
        if (Directory.Exists(ModelRoot)) {
            foreach (string modelDirectory in Directory.GetDirectories(ModelRoot)) {
                try {
                    recognizers.Add(new RecognizerInfo(new CultureInfo(Path.GetFileName(modelDirectory)), modelDirectory));
                } catch (CultureNotFoundException) {
                }
            }
        }
        return recognizers.AsReadOnly();
    }

    public void LoadGrammar(Grammar grammar) {
        this.grammar = grammar;
    }

    public void SetInputToWaveStream(Stream audioSource) {
        input = audioSource;
    }

    /// <summary>
    /// Returns null when nothing was heard. The text is the hypothesis, in the phrase's own
    /// spelling for a Choices grammar, and the confidence is the mean of the word probabilities.
    /// </summary>
    public RecognitionResult Recognize(TimeSpan initialSilenceTimeout) {
        string model = recognizer.ModelDirectory;
        string name = Path.GetFileName(model);
        string wavPath = Path.GetTempFileName();
        string grammarPath = Path.GetTempFileName();
        try {
            using (FileStream wav = File.Create(wavPath)) {
                input.CopyTo(wav);
            }
            string arguments = string.Format("-infile \"{0}\" -hmm \"{1}\" -dict \"{2}\" -time yes -logfn /dev/null", wavPath, Path.Combine(model, name), Path.Combine(model, "cmudict-" + name + ".dict"));
            if (grammar.Phrases == null) {
                arguments += " -lm \"" + Path.Combine(model, name + ".lm.bin") + "\"";
            } else {
                File.WriteAllText(grammarPath, "#JSGF V1.0;\ngrammar choices;\npublic <choice> = " + string.Join(" | ", grammar.Phrases).ToLowerInvariant() + ";\n");
                arguments += " -jsgf \"" + grammarPath + "\"";
            }
            string output = Encoding.UTF8.GetString(ToolProcess.Run("pocketsphinx_continuous", arguments, null));

            // Each utterance prints its hypothesis, then one "word start end probability" line a word.
            List<string> hypotheses = new List<string>();
            double probabilities = 0;
            int words = 0;
            foreach (string line in output.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)) {
                string[] columns = line.Trim().Split(' ');
                double start, end, probability;
                if (columns.Length == 4 && double.TryParse(columns[1], NumberStyles.Float, CultureInfo.InvariantCulture, out start) && double.TryParse(columns[2], NumberStyles.Float, CultureInfo.InvariantCulture, out end) && double.TryParse(columns[3], NumberStyles.Float, CultureInfo.InvariantCulture, out probability)) {
                    // Silence, noise and sentence marks such as <sil> and [NOISE] are not words.
                    if (!columns[0].StartsWith("<") && !columns[0].StartsWith("[")) {
                        probabilities += probability;
                        words++;
                    }
                } else if (line.Trim().Length > 0) {
                    hypotheses.Add(line.Trim());
                }
            }
            if (hypotheses.Count == 0) {
                return null;
            }
            string text = string.Join(" ", hypotheses);
            if (grammar.Phrases != null) {
                foreach (string phrase in grammar.Phrases) {
                    if (phrase.ToLowerInvariant() == text) {
                        text = phrase;
                    }
                }
            }
            return new RecognitionResult(text, words == 0 ? 0f : (float)(probabilities / words));
        } finally {
            File.Delete(wavPath);
            File.Delete(grammarPath);
        }
    }

    public void Dispose() {
        input = null;
    }
}

public class RecognizerInfo {
    internal RecognizerInfo(CultureInfo culture, string modelDirectory) {
        Culture = culture;
        ModelDirectory = modelDirectory;
    }

    public CultureInfo Culture { get; private set; }
    internal string ModelDirectory { get; private set; }
}

public class RecognitionResult {
    internal RecognitionResult(string text, float confidence) {
        Text = text;
        Confidence = confidence;
    }

    public string Text { get; private set; }
    public float Confidence { get; private set; }
}

public class Choices {
    public Choices(params string[] phrases) {
        Phrases = phrases;
    }

    internal string[] Phrases { get; private set; }
}

public class GrammarBuilder {
    public GrammarBuilder(Choices alternateChoices) {
        Phrases = alternateChoices.Phrases;
    }

    internal string[] Phrases { get; private set; }
}

public class Grammar {
    internal Grammar() {
    }

    public Grammar(GrammarBuilder builder) {
        Phrases = builder.Phrases;
    }

    /// <summary>
    /// The phrases of a Choices grammar, or null for dictation.
    /// </summary>
    internal string[] Phrases { get; private set; }
}

public class DictationGrammar : Grammar {
    public DictationGrammar() {
    }
}
}
