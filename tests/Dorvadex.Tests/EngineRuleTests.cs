/*
 * These tests check the local recognition engine's private text and WAV helpers through
 * reflection, using TestSupport.CallPrivate, and check the speech engine's cache through its
 * public Synthesize method. Each test feeds in crafted input and asserts the exact result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Xunit;

namespace Dorvadex.Tests
{
    public sealed class EngineRuleTests
    {
        [Fact]
        public void CleansCandidatePhrases()
        {
            // The expected output shows that punctuation is stripped, so "Good-morning!" becomes
            // "Goodmorning", and that tabs and padding collapse to single spaces. The duplicate
            // "red apple" is kept once, while the empty, blank, punctuation-only and 41-character
            // entries are dropped, which leaves "phrase 0" third.
            List<string> raw = new List<string> { "Good-morning!", " red\tapple ", "red apple", "", "   ", "?!", new string('a', 41) };
            // These 400 distinct phrases push the list well past the cap checked below.
            raw.AddRange(Enumerable.Range(0, 400).Select(delegate(int number) { return "phrase " + number; }));
            List<string> phrases = (List<string>)TestSupport.CallPrivate(typeof(LocalAsrEngine), "SanitizeCandidates", raw);
            Assert.Equal(new string[] { "Goodmorning", "red apple", "phrase 0" }, phrases.Take(3));
            // Two hand-written entries survive and 400 generated phrases follow, so a count of 300
            // shows the list is cut at 300.
            Assert.Equal(300, phrases.Count);
        }

        [Fact]
        public void MatchesRecitationsAgainstEachPartOfTheHint()
        {
            Func<string, string, bool> matches = delegate(string spoken, string hint)
            {
                return (bool)TestSupport.CallPrivate(typeof(LocalAsrEngine), "ReciteTextMatches", spoken, hint);
            };
            // The hint splits on the full-width semicolon. The spoken text matches its second part
            // once the trailing full stop is ignored.
            Assert.True(matches("当我想哭的时候。", "床前明月光；当我想哭的时候"));
            // Case, the comma, the space and the full-width "！" are ignored, and an ASCII ';' also
            // separates hint parts.
            Assert.True(matches("Hello, World！", "x;helloworld"));
            // A hint part that is only a prefix of the speech is not a match.
            Assert.False(matches("床前明月光", "床前明月"));
            // When only punctuation is left on both sides, the result must not count as a match.
            Assert.False(matches("。", "；。"));
            // Spaces between Chinese characters and before the full-width comma are removed, but
            // the spaces around the digit stay.
            Assert.Equal("当我想哭，第 3 课", TestSupport.CallPrivate(typeof(LocalAsrEngine), "CompactChineseSpaces", "当 我 想 哭 ，第 3 课"));
        }

        [Fact]
        public void WalksWavChunksToTheSamples()
        {
            List<byte> wav = new List<byte>();
            wav.AddRange(Encoding.ASCII.GetBytes("RIFF\0\0\0\0WAVE"));
            wav.AddRange(Encoding.ASCII.GetBytes("LIST"));
            // The odd chunk size of 3 means a pad byte (the trailing 0 below) must also be skipped
            // to land on "data".
            wav.AddRange(BitConverter.GetBytes(3));
            wav.AddRange(new byte[] { 9, 9, 9, 0 });
            wav.AddRange(Encoding.ASCII.GetBytes("data"));
            // The chunk declares 1000 bytes but only 30 follow, and the expected result is just
            // those 30, so the read is clamped to what is present.
            wav.AddRange(BitConverter.GetBytes(1000));
            wav.AddRange(Enumerable.Range(1, 30).Select(delegate(int value) { return (byte)value; }));
            byte[] pcm = (byte[])TestSupport.CallPrivate(typeof(LocalAsrEngine), "ExtractWavPcm", wav.ToArray());
            Assert.Equal(Enumerable.Range(1, 30).Select(delegate(int value) { return (byte)value; }), pcm);

            // Breaking the RIFF tag makes the extraction return null instead of samples.
            wav[0] = (byte)'X';
            Assert.Null(TestSupport.CallPrivate(typeof(LocalAsrEngine), "ExtractWavPcm", wav.ToArray()));
        }

        [Fact]
        public void CachesSpeechByLanguageAndText()
        {
            // The same array comes back for " en-US " and "en-US", so the language is trimmed for
            // the cache key. A leading space in the text gives a new array, so the text is not
            // trimmed, and whitespace-only text gives null.
            byte[] first = TtsEngine.Synthesize("cached words", " en-US ");
            Assert.Same(first, TtsEngine.Synthesize("cached words", "en-US"));
            Assert.NotSame(first, TtsEngine.Synthesize(" cached words", "en-US"));
            Assert.Null(TtsEngine.Synthesize(" ", "en-US"));
        }
    }
}
