/*
 * Stand-in for Windows' speech synthesis (System.Speech.Synthesis), handing on to espeak-ng. The
 * installed voices are those that `espeak-ng --voices` lists, each with the culture of its
 * language (cmn as zh-CN), and Speak writes the WAV that espeak-ng makes with the selected voice
 * to the wave stream. Only the members that TtsEngine uses are here.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Text;

namespace System.Speech.Synthesis {
public sealed class SpeechSynthesizer : IDisposable {
    private ReadOnlyCollection<InstalledVoice> voices;
    private VoiceInfo voice;
    private Stream output;

    /// <summary>
    /// Kept as set; espeak-ng speaks at its own default speed.
    /// </summary>
    public int Rate { get; set; }

    public ReadOnlyCollection<InstalledVoice> GetInstalledVoices() {
        if (voices == null) {
            List<InstalledVoice> found = new List<InstalledVoice>();
            string listing = Encoding.UTF8.GetString(ToolProcess.Run("espeak-ng", "--voices", null));
            string[] lines = listing.Split('\n');
            // The first line names the columns: priority, language, age/gender, name, file.
            for (int index = 1; index < lines.Length; index++) {
                string[] columns = lines[index].Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (columns.Length >= 5) {
                    found.Add(new InstalledVoice(new VoiceInfo(columns[3].Replace('_', ' '), CultureOf(columns[1]), columns[4])));
                }
            }
            voices = found.AsReadOnly();
        }
        return voices;
    }

    public void SelectVoice(string name) {
        foreach (InstalledVoice installed in GetInstalledVoices()) {
            if (installed.VoiceInfo.Name == name) {
                voice = installed.VoiceInfo;
                return;
            }
        }
        throw new ArgumentException("No installed voice is named " + name + ".", "name");
    }

    public void SetOutputToWaveStream(Stream audioDestination) {
        output = audioDestination;
    }

    public void SetOutputToNull() {
        output = null;
    }

    public void Speak(string textToSpeak) {
        string arguments = "-b 1 --stdin --stdout" + (voice != null ? " -v " + voice.Id : "");
        byte[] wav = ToolProcess.Run("espeak-ng", arguments, Encoding.UTF8.GetBytes(textToSpeak));
        if (output != null) {
            output.Write(wav, 0, wav.Length);
        }
    }

    public void Dispose() {
        output = null;
    }

    private static CultureInfo CultureOf(string language) {
        if (language == "cmn") {
            return new CultureInfo("zh-CN");
        }
        try {
            return new CultureInfo(language);
        } catch (CultureNotFoundException) {
            return null;
        }
    }
}

public class InstalledVoice {
    internal InstalledVoice(VoiceInfo voiceInfo) {
        VoiceInfo = voiceInfo;
        Enabled = true;
    }

    public VoiceInfo VoiceInfo { get; private set; }
    public bool Enabled { get; set; }
}

public class VoiceInfo {
    internal VoiceInfo(string name, CultureInfo culture, string id) {
        Name = name;
        Culture = culture;
        Id = id;
    }

    public string Name { get; private set; }
    public CultureInfo Culture { get; private set; }
    /// <summary>
    /// The voice file that espeak-ng's -v option takes, such as gmw/en-US.
    /// </summary>
    public string Id { get; private set; }
}
}
