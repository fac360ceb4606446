// Stand-in for Plugin.SimpleAudioPlayer: loads the sound's bytes and reports each play on the
// console, since a headless machine has no speaker.
using System;
using System.IO;

namespace Plugin.SimpleAudioPlayer
{
    /// <summary>
    /// Only Load and Play are offered, while the plugin's interface also has Stop, Pause, Volume,
    /// Loop and more.
    /// </summary>
    public interface ISimpleAudioPlayer
    {
        bool Load(Stream audioStream);

        void Play();
    }

    public static class CrossSimpleAudioPlayer
    {
        static readonly Lazy<ISimpleAudioPlayer> current = new Lazy<ISimpleAudioPlayer>(() => new ConsoleAudioPlayer());

        public static ISimpleAudioPlayer Current => current.Value;
    }

    class ConsoleAudioPlayer : ISimpleAudioPlayer
    {
        byte[] sound;

        public bool Load(Stream audioStream)
        {
            if (audioStream == null)
            {
                return false;
            }
            using (var buffer = new MemoryStream())
            {
                audioStream.CopyTo(buffer);
                sound = buffer.ToArray();
            }
            return true;
        }

        public void Play()
        {
            Console.Out.WriteLine(sound == null ? "Sound: nothing loaded" : "Sound played (" + sound.Length + " bytes)");
        }
    }
}
