/*
 * Read-only bundle of one voice capture: its samples, sample rate, generation number and speaker
 * name. The samples array is stored by reference, not copied.
 */
namespace SkinwalkersCompat
{
    internal readonly struct CapturedVoicePcm
    {
        public readonly float[] Samples;
        public readonly int SampleRate;
        public readonly int Generation;
        public readonly string SpeakerName;

        public CapturedVoicePcm(float[] samples, int sampleRate, int generation, string speakerName)
        {
            Samples = samples;
            SampleRate = sampleRate;
            Generation = generation;
            SpeakerName = speakerName;
        }
    }
}
