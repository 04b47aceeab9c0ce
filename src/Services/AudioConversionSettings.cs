/*
 * Bundles the options for one audio conversion as settable properties, starting at 48000 Hz
 * stereo, quality 8, unity volume and no normalizing.
 */
namespace SoundFactory.Services
{
    public class AudioConversionSettings
    {
        public int SampleRate { get; set; } = 48000;
        public int Channels { get; set; } = 2;
        public double VolumeDb { get; set; } = 0;
        public bool Normalize { get; set; } = false;
        public int Quality { get; set; } = 8;
        public AudioOutputFormat OutputFormat { get; set; }

        // Fade durations in seconds (0 = disabled)
        public double FadeInSeconds { get; set; } = 0;
        public double FadeOutSeconds { get; set; } = 0;

        // Trim settings
        public double TrimStartSeconds { get; set; }
        /// <summary>
        /// Neither trim property has an initializer, so both start at 0.
        /// </summary>
        public double TrimDurationSeconds { get; set; }
    }
}
