/*
 * Builds the row control used as a file-list item template and defines a per-channel biquad
 * peaking EQ stage for NAudio sample pipelines. The row binds its text and the remove button's Tag
 * to the row's data item. ParametricEQFilter wraps a source ISampleProvider and filters samples in
 * place during Read. It derives its coefficients once, from the source's sample rate, on the first
 * read that returns data.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using NAudio.Wave;

namespace SoundFactory.Views;

public partial class AudioConverterWindow : Window
{
    #region File List Row

    /// <summary>
    /// Three columns: a fixed icon, a name that takes the remaining width and is trimmed with an
    /// ellipsis, and a remove button.
    /// </summary>
    private Control BuildFileItemRow()
    {
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
        };

        var iconText = new TextBlock
        {
            Text = "🎵",
            FontSize = 14,
            Margin = new Thickness(0, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(iconText, 0);
        row.Children.Add(iconText);

        var nameText = new TextBlock
        {
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.FromRgb(161, 161, 170)),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        Grid.SetColumn(nameText, 1);
        // An empty Binding targets the DataContext itself, so the text shows the data item
        // directly.
        nameText.Bind(TextBlock.TextProperty, new Binding());
        row.Children.Add(nameText);

        var removeButton = new Button
        {
            Content = "✕",
            Background = new SolidColorBrush(Color.FromArgb(0, 255, 255, 255)),
            Foreground = new SolidColorBrush(Color.FromRgb(82, 82, 91)),
            Padding = new Thickness(8, 4, 8, 4),
            FontSize = 11,
            CornerRadius = new CornerRadius(6),
        };
        Grid.SetColumn(removeButton, 2);
        removeButton.Click += RemoveFile_Click;
        // Tag holds the same data item, so a Click sender carries the entry its row belongs to.
        removeButton.Bind(Control.TagProperty, new Binding());
        row.Children.Add(removeButton);

        return row;
    }

    #endregion

    // Simple parametric EQ filter
    private class ParametricEQFilter : ISampleProvider
    {
        private readonly ISampleProvider _source;
        private readonly float _frequency;
        private readonly float _gainDb;
        private readonly int _channels;
        /// <summary>
        /// Per-channel history of the last two inputs and outputs, kept across Read calls so
        /// filtering stays continuous between buffers.
        /// </summary>
        private readonly float[] _x1;
        private readonly float[] _x2;
        private readonly float[] _y1;
        private readonly float[] _y2;
        private float _a0;
        private float _a1;
        private float _a2;
        private float _b1;
        private float _b2;
        private bool _initialized;

        public WaveFormat WaveFormat => _source.WaveFormat;

        public ParametricEQFilter(ISampleProvider source, float frequency, float gainDb, float q = 1f)
        {
            _source = source;
            _frequency = frequency;
            _gainDb = gainDb;
            _channels = source.WaveFormat.Channels;
            _x1 = new float[_channels];
            _x2 = new float[_channels];
            _y1 = new float[_channels];
            _y2 = new float[_channels];
        }

        private void InitializeCoefficients(int sampleRate)
        {
            if (_initialized)
                return;
            _initialized = true;

            // Gain is split as 10^(dB/40). For example, 6 dB gives about 1.413, and 0 dB gives 1,
            // which makes the numerator and denominator match so output equals input.
            float amplitude = MathF.Pow(10f, _gainDb / 40f);
            float omega = 2f * MathF.PI * _frequency / sampleRate;
            float cosOmega = MathF.Cos(omega);
            // The bandwidth term is sin(omega)/2.
            float alpha = MathF.Sin(omega) / 2f * 1f;
            // All coefficients are divided by this value so the output's own coefficient is 1.
            float norm = 1f + alpha / amplitude;

            _a0 = (1f + alpha * amplitude) / norm;
            _a1 = -2f * cosOmega / norm;
            _a2 = (1f - alpha * amplitude) / norm;
            _b1 = -2f * cosOmega / norm;
            _b2 = (1f - alpha / amplitude) / norm;
        }

        public int Read(float[] buffer, int offset, int count)
        {
            int samplesRead = _source.Read(buffer, offset, count);
            if (samplesRead == 0)
                return 0;

            // Runs only once, so later changes to the sample rate are not picked up.
            InitializeCoefficients(WaveFormat.SampleRate);

            for (int i = 0; i < samplesRead; i++)
            {
                // Samples are interleaved, so this assumes offset and count start at a frame
                // boundary; otherwise the channels' histories get swapped.
                int channel = i % _channels;
                float input = buffer[offset + i];
                float output = _a0 * input + _a1 * _x1[channel] + _a2 * _x2[channel]
                               - _b1 * _y1[channel] - _b2 * _y2[channel];

                _x2[channel] = _x1[channel];
                _x1[channel] = input;
                _y2[channel] = _y1[channel];
                _y1[channel] = output;

                buffer[offset + i] = output;
            }

            return samplesRead;
        }
    }
}
