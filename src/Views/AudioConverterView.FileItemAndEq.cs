/*
 * Builds the row view for a list of string file entries and defines an NAudio sample provider that
 * applies one peaking equaliser band. The template creates a fresh icon, name and remove-button
 * grid for each item, binding the text and the button's Tag to the item itself. The filter reads
 * from a wrapped source and then rewrites each interleaved sample in place, keeping two past
 * inputs and two past outputs for each channel.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using SoundFactory.Services;
using System;
using System.IO;

namespace SoundFactory.Views
{
    public partial class AudioConverterView : UserControl
    {
        #region File List Item

        private static readonly IBrush GreenBrush = new SolidColorBrush(Color.Parse("#4CAF50"));
        private static readonly IBrush RedBrush = new SolidColorBrush(Color.Parse("#F44336"));

        /// <summary>
        /// Avalonia calls the builder once per item, so every row gets its own controls and its own
        /// Click subscription.
        /// </summary>
        private Avalonia.Controls.Templates.IDataTemplate CreateFileItemTemplate() =>
            new Avalonia.Controls.Templates.FuncDataTemplate<string>((_, _) => BuildFileItem());

        private Control BuildFileItem()
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(GridLength.Auto)
                }
            };

            var icon = new TextBlock
            {
                Text = "🎵",
                FontSize = 14,
                Margin = new Thickness(0, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(icon, 0);
            grid.Children.Add(icon);

            var fileName = new TextBlock
            {
                FontSize = 12,
                Foreground = new ImmutableSolidColorBrush(0xFFA1A1AA),
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(fileName, 1);
            // An empty Binding binds to the row's DataContext, which here is the item string
            // itself.
            fileName.Bind(TextBlock.TextProperty, new Binding());
            grid.Children.Add(fileName);

            var removeButton = new Button
            {
                Content = "✕",
                Background = new ImmutableSolidColorBrush(0x00FFFFFF),
                Foreground = new ImmutableSolidColorBrush(0xFF52525B),
                Padding = new Thickness(8, 4, 8, 4),
                FontSize = 11,
                CornerRadius = new CornerRadius(6)
            };
            Grid.SetColumn(removeButton, 2);
            removeButton.Click += RemoveFile_Click;
            // Each button's Tag holds its row's string, so the shared RemoveFile_Click handler can
            // reach the item through its sender.
            removeButton.Bind(Control.TagProperty, new Binding());
            grid.Children.Add(removeButton);

            return grid;
        }

        #endregion

        #region Parametric EQ Filter

        /// <summary>
        /// Second-order recursive filter. The state arrays are indexed by channel, so one instance
        /// must only ever see one continuous stream.
        /// </summary>
        private class ParametricEQFilter : ISampleProvider
        {
            private readonly ISampleProvider _source;
            private readonly float _frequency;
            private readonly float _gainDb;
            private readonly int _channels;
            private readonly float[] _x1, _x2, _y1, _y2;
            private float _a0, _a1, _a2, _b1, _b2;
            private bool _initialized = false;

            public WaveFormat WaveFormat => _source.WaveFormat;

            public ParametricEQFilter(ISampleProvider source, float frequency, float gainDb, float q = 1.0f)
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

            /// <summary>
            /// The coefficients are computed once, on the first non-empty Read, from the sample
            /// rate at that moment. For example, 1000 Hz at 44100 Hz gives w0 ≈ 0.1425, and a 6 dB
            /// gain gives A = 10^(6/40) ≈ 1.413.
            /// </summary>
            private void InitializeCoefficients(int sampleRate)
            {
                if (_initialized) return;
                _initialized = true;

                float A = MathF.Pow(10, _gainDb / 40f);
                float w0 = 2f * MathF.PI * _frequency / sampleRate;
                float cos_w0 = MathF.Cos(w0);
                float alpha = MathF.Sin(w0) / 2f * 1.0f; // Q = 1.0

                float a0_temp = 1 + alpha / A;
                // The values are divided by a0_temp so the difference equation in Read needs no
                // final division. _a0–_a2 scale inputs and _b1–_b2 scale past outputs.
                _a0 = (1 + alpha * A) / a0_temp;
                _a1 = (-2 * cos_w0) / a0_temp;
                _a2 = (1 - alpha * A) / a0_temp;
                _b1 = (-2 * cos_w0) / a0_temp;
                _b2 = (1 - alpha / A) / a0_temp;
            }

            public int Read(float[] buffer, int offset, int count)
            {
                int samplesRead = _source.Read(buffer, offset, count);
                if (samplesRead == 0) return 0;

                InitializeCoefficients(WaveFormat.SampleRate);

                for (int n = 0; n < samplesRead; n++)
                {
                    // The channel comes from n counted from the start of each call. Every Read
                    // must therefore return whole frames, or channel states get swapped between
                    // calls.
                    int ch = n % _channels;
                    float x = buffer[offset + n];
                    float y = _a0 * x + _a1 * _x1[ch] + _a2 * _x2[ch] - _b1 * _y1[ch] - _b2 * _y2[ch];
                    // The older value is shifted first so each delay line ages by exactly one
                    // sample.
                    _x2[ch] = _x1[ch]; _x1[ch] = x;
                    _y2[ch] = _y1[ch]; _y1[ch] = y;
                    buffer[offset + n] = y;
                }
                return samplesRead;
            }
        }

        #endregion
    }
}
