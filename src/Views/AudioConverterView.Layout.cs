/*
 * Builds the entire converter view in code. InitializeComponent first adds the view's class-based
 * styles. It then stacks a header, a scrollable body and a footer in a three-row grid. Each Build
 * method creates its controls, keeps the ones other code needs in the fields below, and registers
 * them under the same string in one NameScope that is passed down through every builder. That
 * scope is attached to the view and completed only after all builders have run. Small static
 * helpers create the repeated pieces: cards, badges, labelled fields, decibel sliders and styles.
 */
#nullable disable
using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace SoundFactory.Views
{
    public partial class AudioConverterView : UserControl
    {
        /// <summary>
        /// These fields are assigned once inside InitializeComponent by the Build method that
        /// creates each control, and each is registered in the scope under a name equal to the
        /// field name. They stay null until InitializeComponent has run, and the #nullable disable
        /// above suppresses warnings about that.
        /// </summary>
        private Ellipse WwiseStatusDot;
        private TextBlock WwiseStatusText;
        private TextBlock FileCountText;
        private ListBox FileList;
        private ComboBox PresetCombo;
        private ComboBox SampleRateCombo;
        private ComboBox ChannelsCombo;
        private TextBlock VolumeText;
        private Slider VolumeSlider;
        private TextBlock BassBoostText;
        private Slider BassBoostSlider;
        private TextBlock DurationText;
        private TextBox TrimStartText;
        private Button MarkStartButton;
        private TextBox TrimEndText;
        private Button MarkEndButton;
        private Button ResetTrimButton;
        private Grid PreviewSeekerPanel;
        private Slider PreviewSeeker;
        private TextBlock PreviewTimeText;
        private Button PreviewButton;
        private Button PlayOriginalButton;
        private Button PausePreviewButton;
        private Button ResumePreviewButton;
        private Button StopPreviewButton;
        private TextBlock PreviewStatusText;
        private Button OpenEditorButton;
        private TextBlock TrebleText;
        private Slider TrebleSlider;
        private TextBlock PresenceText;
        private Slider PresenceSlider;
        private TextBlock WarmthText;
        private Slider WarmthSlider;
        private TextBlock SubBassText;
        private Slider SubBassSlider;
        private TextBox OutputFolderText;
        private CheckBox OpenFolderCheck;
        private ProgressBar ConvertProgress;
        private TextBlock ProgressText;
        private Button ConvertButton;

        /// <summary>
        /// Styles are added before any content is built, so controls that carry classes such as
        /// card or small-btn match those styles once they join the tree. The root rows are Auto,
        /// star and Auto, so the header and footer keep their natural height and stay in view, and
        /// only the middle ScrollViewer scrolls. The scope is attached to the view and Complete is
        /// called last, after every builder has registered its names.
        /// </summary>
        private void InitializeComponent()
        {
            var scope = new NameScope();
            Background = SolidBrush(0xFF0A0A0B);
            AddViewStyles();

            var root = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };
            root.Children.Add(InCell(BuildHeader(scope), 0, 0));
            var scroll = new ScrollViewer
            {
                Padding = new Thickness(20, 16),
                Content = BuildBody(scope)
            };
            root.Children.Add(InCell(scroll, 0, 1));
            root.Children.Add(InCell(BuildFooter(scope), 0, 2));
            Content = root;

            NameScope.SetNameScope(this, scope);
            scope.Complete();
        }

        /// <summary>
        /// Every style goes into the view's own Styles collection, so it applies to all descendants
        /// of this view and nowhere else. Most selectors match a style class, and a few match a
        /// control type. Where a control matches two styles that set the same property, the one
        /// added later wins.
        /// </summary>
        private void AddViewStyles()
        {
            // Gives card borders a 12-unit bottom margin. Because of that margin, the body
            // StackPanel can use zero spacing and still separate the cards.
            Styles.Add(CreateStyle(x => x.OfType<Border>().Class("card"),
                (Border.BackgroundProperty, SolidBrush(0xFF0F0F10)),
                (Border.CornerRadiusProperty, new CornerRadius(16)),
                (Decorator.PaddingProperty, new Thickness(16)),
                (Layoutable.MarginProperty, new Thickness(0, 0, 0, 12)),
                (Border.BorderBrushProperty, SolidBrush(0xFF1A1A1C)),
                (Border.BorderThicknessProperty, new Thickness(1))));
            // Sets the style for TextBlocks with the section-header class: semibold 15-point text
            // and a 16-unit bottom margin.
            Styles.Add(CreateStyle(x => x.OfType<TextBlock>().Class("section-header"),
                (TextBlock.FontWeightProperty, FontWeight.SemiBold),
                (TextBlock.FontSizeProperty, 15d),
                (TextBlock.ForegroundProperty, SolidBrush(0xFFFAFAFA)),
                (Layoutable.MarginProperty, new Thickness(0, 0, 0, 16))));
            // Sets the base badge look: a small rounded pill with 10 by 6 padding and a default
            // background.
            Styles.Add(CreateStyle(x => x.OfType<Border>().Class("badge"),
                (Border.CornerRadiusProperty, new CornerRadius(8)),
                (Decorator.PaddingProperty, new Thickness(10, 6)),
                (Border.BackgroundProperty, SolidBrush(0xFF18181B))));
            // The colour classes are added after badge, so a Border that carries both badge and
            // badge-green takes its background from this later style.
            Styles.Add(CreateStyle(x => x.OfType<Border>().Class("badge-green"),
                (Border.BackgroundProperty, SolidBrush(0xFF052E16))));
            Styles.Add(CreateStyle(x => x.OfType<Border>().Class("badge-blue"),
                (Border.BackgroundProperty, SolidBrush(0xFF172554))));
            Styles.Add(CreateStyle(x => x.OfType<Border>().Class("badge-purple"),
                (Border.BackgroundProperty, SolidBrush(0xFF2E1065))));
            Styles.Add(CreateStyle(x => x.OfType<Border>().Class("badge-orange"),
                (Border.BackgroundProperty, SolidBrush(0xFF431407))));
            // The label class gives small, vertically centred text for field captions. The Label
            // helper creates TextBlocks with this class.
            Styles.Add(CreateStyle(x => x.OfType<TextBlock>().Class("label"),
                (TextBlock.FontSizeProperty, 12d),
                (TextBlock.ForegroundProperty, SolidBrush(0xFF71717A)),
                (Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)));
            // Sets the style for TextBlocks with the value class: 13-point text at medium weight.
            Styles.Add(CreateStyle(x => x.OfType<TextBlock>().Class("value"),
                (TextBlock.FontSizeProperty, 13d),
                (TextBlock.ForegroundProperty, SolidBrush(0xFFFAFAFA)),
                (TextBlock.FontWeightProperty, FontWeight.Medium)));
            // Applies one foreground brush to every Slider in the view, including the decibel
            // sliders and the preview seeker.
            Styles.Add(CreateStyle(x => x.OfType<Slider>(),
                (TemplatedControl.ForegroundProperty, SolidBrush(0xFF22C55E))));
            // Template() steps into the slider's control template so the Thumb inside it can be
            // coloured. A setter on the Slider itself cannot reach that part.
            Styles.Add(CreateStyle(x => x.OfType<Slider>().Template().OfType<Thumb>(),
                (TemplatedControl.BackgroundProperty, SolidBrush(0xFF22C55E))));
            // The Transitions setter makes background and border brush changes fade over 150 ms.
            // The pointer-over style below changes exactly those two brushes.
            Styles.Add(CreateStyle(x => x.OfType<Button>().Class("action-btn"),
                (TemplatedControl.BackgroundProperty, SolidBrush(0xFF18181B)),
                (TemplatedControl.ForegroundProperty, SolidBrush(0xFFA1A1AA)),
                (TemplatedControl.CornerRadiusProperty, new CornerRadius(10)),
                (TemplatedControl.PaddingProperty, new Thickness(16, 10)),
                (TemplatedControl.FontSizeProperty, 13d),
                (InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                (TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                (TemplatedControl.BorderBrushProperty, SolidBrush(0xFF27272A)),
                (Animatable.TransitionsProperty, new Transitions
                {
                    new BrushTransition { Property = TemplatedControl.BackgroundProperty, Duration = TimeSpan.FromMilliseconds(150) },
                    new BrushTransition { Property = TemplatedControl.BorderBrushProperty, Duration = TimeSpan.FromMilliseconds(150) }
                })));
            // The ":pointerover" string matches the pseudo-class that is active while the pointer
            // is over the button. The transitions above animate the change in and back out.
            Styles.Add(CreateStyle(x => x.OfType<Button>().Class("action-btn").Class(":pointerover"),
                (TemplatedControl.BackgroundProperty, SolidBrush(0xFF27272A)),
                (TemplatedControl.BorderBrushProperty, SolidBrush(0xFF3F3F46))));
            // Sets the style for the main action button: larger padding, semibold text, no border,
            // and a 150 ms fade on background changes.
            Styles.Add(CreateStyle(x => x.OfType<Button>().Class("primary-btn"),
                (TemplatedControl.BackgroundProperty, SolidBrush(0xFF22C55E)),
                (TemplatedControl.ForegroundProperty, SolidBrush(0xFF052E16)),
                (TemplatedControl.CornerRadiusProperty, new CornerRadius(12)),
                (TemplatedControl.PaddingProperty, new Thickness(24, 12)),
                (TemplatedControl.FontSizeProperty, 14d),
                (TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
                (InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                (TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                (Animatable.TransitionsProperty, new Transitions
                {
                    new BrushTransition { Property = TemplatedControl.BackgroundProperty, Duration = TimeSpan.FromMilliseconds(150) }
                })));
            // Only the background changes on hover, which matches the single background transition
            // declared for primary-btn.
            Styles.Add(CreateStyle(x => x.OfType<Button>().Class("primary-btn").Class(":pointerover"),
                (TemplatedControl.BackgroundProperty, SolidBrush(0xFF16A34A))));
            // small-btn sets no transitions, so its hover change below happens instantly.
            Styles.Add(CreateStyle(x => x.OfType<Button>().Class("small-btn"),
                (TemplatedControl.BackgroundProperty, SolidBrush(0xFF27272A)),
                (TemplatedControl.ForegroundProperty, SolidBrush(0xFFA1A1AA)),
                (TemplatedControl.CornerRadiusProperty, new CornerRadius(8)),
                (TemplatedControl.PaddingProperty, new Thickness(12, 6)),
                (TemplatedControl.FontSizeProperty, 11d),
                (InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                (TemplatedControl.BorderThicknessProperty, new Thickness(0))));
            Styles.Add(CreateStyle(x => x.OfType<Button>().Class("small-btn").Class(":pointerover"),
                (TemplatedControl.BackgroundProperty, SolidBrush(0xFF3F3F46)),
                (TemplatedControl.ForegroundProperty, SolidBrush(0xFFFAFAFA))));
            // Sets the shared look for every TextBox in the view, including the trim fields and
            // the output folder field.
            Styles.Add(CreateStyle(x => x.OfType<TextBox>(),
                (TemplatedControl.BackgroundProperty, SolidBrush(0xFF18181B)),
                (TemplatedControl.BorderBrushProperty, SolidBrush(0xFF27272A)),
                (TemplatedControl.CornerRadiusProperty, new CornerRadius(8)),
                (TemplatedControl.PaddingProperty, new Thickness(12, 8)),
                (TemplatedControl.FontSizeProperty, 13d)));
            // Gives every ComboBox in the view the same dark fill, border, corner radius and
            // padding as the text boxes.
            Styles.Add(CreateStyle(x => x.OfType<ComboBox>(),
                (TemplatedControl.BackgroundProperty, SolidBrush(0xFF18181B)),
                (TemplatedControl.BorderBrushProperty, SolidBrush(0xFF27272A)),
                (TemplatedControl.CornerRadiusProperty, new CornerRadius(10)),
                (TemplatedControl.PaddingProperty, new Thickness(12, 8)),
                (TemplatedControl.FontSizeProperty, 13d)));
            // A colour with an alpha byte of 00 is fully transparent, so the expander draws no
            // background of its own. The content border inside it supplies the background instead.
            Styles.Add(CreateStyle(x => x.OfType<Expander>(),
                (TemplatedControl.BackgroundProperty, SolidBrush(0x00FFFFFF)),
                (TemplatedControl.ForegroundProperty, SolidBrush(0xFFFAFAFA)),
                (Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                (ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch)));
            // Styles the ToggleButton inside the Expander template, which is the clickable header
            // strip. It makes that strip stretch across the full width like the cards.
            Styles.Add(CreateStyle(x => x.OfType<Expander>().Template().OfType<ToggleButton>(),
                (TemplatedControl.BackgroundProperty, SolidBrush(0xFF0F0F10)),
                (TemplatedControl.CornerRadiusProperty, new CornerRadius(12)),
                (TemplatedControl.PaddingProperty, new Thickness(16, 12)),
                (Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch)));
            // Stretches the template part named PART_ContentPresenter so the expanded EQ content
            // fills the full width instead of shrinking to its content.
            Styles.Add(CreateStyle(x => x.OfType<Expander>().Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"),
                (Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch)));
        }

        /// <summary>
        /// The header's status dot and text start in the ready state, with "Wwise Ready" and a
        /// green dot. Both are kept in fields so other code can change them.
        /// </summary>
        private Control BuildHeader(NameScope scope)
        {
            WwiseStatusDot = Named(scope, "WwiseStatusDot", new Ellipse { Width = 8, Height = 8, Fill = SolidBrush(0xFF22C55E) });
            WwiseStatusText = Named(scope, "WwiseStatusText", Text("Wwise Ready", 12, 0xFF4ADE80));

            // The title is an emoji beside a two-line block holding the view name and the
            // supported input formats.
            var title = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 12,
                Children =
                {
                    new TextBlock { Text = "🎵", FontSize = 24 },
                    new StackPanel
                    {
                        Spacing = 2,
                        Children =
                        {
                            Text("Audio Converter", 18, 0xFFFAFAFA, FontWeight.SemiBold),
                            Text("WAV / MP3 / OGG → WEM", 11, 0xFF71717A)
                        }
                    }
                }
            };

            // The border carries both badge and badge-green, so it gets the pill shape from badge
            // and the background from badge-green.
            var status = new Border
            {
                Classes = { "badge", "badge-green" },
                VerticalAlignment = VerticalAlignment.Center,
                Child = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Children = { WwiseStatusDot, WwiseStatusText }
                }
            };

            // Three columns of Auto, star and Auto, with nothing in the star column, push the
            // status badge to the right edge while the title stays left. Only the bottom edge has
            // a border, which separates the header from the body.
            return new Border
            {
                Background = SolidBrush(0xFF0F0F10),
                Padding = new Thickness(20, 14),
                BorderBrush = SolidBrush(0xFF1A1A1C),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Child = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                    Children = { InCell(title, 0), InCell(status, 2) }
                }
            };
        }

        /// <summary>
        /// The order of the children is the top-to-bottom order on screen. Spacing is zero because
        /// cards, the editor banner and the expander each set their own bottom margin.
        /// </summary>
        private Control BuildBody(NameScope scope)
        {
            return new StackPanel
            {
                Spacing = 0,
                Children =
                {
                    BuildInputCard(scope),
                    BuildCodecCard(scope),
                    BuildEditingCard(scope),
                    BuildEditorBanner(scope),
                    BuildEqualizerExpander(scope),
                    BuildOutputCard(scope)
                }
            };
        }

        /// <summary>
        /// FileCountText starts at "0 files". It is kept in a field so its text can be updated.
        /// </summary>
        private Control BuildInputCard(NameScope scope)
        {
            FileCountText = Named(scope, "FileCountText", new TextBlock
            {
                Text = "0 files",
                Classes = { "label" },
                VerticalAlignment = VerticalAlignment.Center
            });

            // Combines the INPUT badge and the file count into one horizontal row on the left of
            // the card header.
            var inputHeader = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 12,
                Children = { Badge("📂 INPUT", 0xFF60A5FA, "badge-blue"), FileCountText }
            };
            // Attaches AddFiles_Click and ClearFiles_Click to the two small buttons. The buttons
            // are not stored in fields because nothing else refers to them.
            var fileButtons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Children =
                {
                    ClassedButton("small-btn", "+ Add Files", AddFiles_Click),
                    ClassedButton("small-btn", "Clear", ClearFiles_Click)
                }
            };

            // Multiple selection lets several files be selected at once. The alpha-zero background
            // lets the drop zone's fill show through the list.
            FileList = Named(scope, "FileList", new ListBox
            {
                Background = SolidBrush(0x00FFFFFF),
                SelectionMode = SelectionMode.Multiple
            });
            // These styles are added to FileList's own Styles, so they affect only this list's
            // items and no other ListBox in the view.
            FileList.Styles.Add(CreateStyle(x => x.OfType<ListBoxItem>(),
                (TemplatedControl.PaddingProperty, new Thickness(12, 8)),
                (TemplatedControl.CornerRadiusProperty, new CornerRadius(8)),
                (Layoutable.MarginProperty, new Thickness(0, 2))));
            // Colours the hover state on the ContentPresenter inside each item's template, because
            // that part is what draws the item background.
            FileList.Styles.Add(CreateStyle(x => x.OfType<ListBoxItem>().Class(":pointerover").Template().OfType<ContentPresenter>(),
                (ContentPresenter.BackgroundProperty, SolidBrush(0xFF27272A))));
            // Items are rendered through the template returned by CreateFileItemTemplate instead
            // of the default text rendering.
            FileList.ItemTemplate = CreateFileItemTemplate();

            // The border grows with the list from 100 up to 160 units tall. Beyond that height,
            // the ListBox scrolls its items inside its own viewer instead of making the card
            // taller.
            var dropZone = new Border
            {
                Background = SolidBrush(0xFF18181B),
                CornerRadius = new CornerRadius(12),
                MinHeight = 100,
                MaxHeight = 160,
                BorderBrush = SolidBrush(0xFF27272A),
                BorderThickness = new Thickness(2),
                Padding = new Thickness(8),
                Child = FileList
            };
            // This only marks the border as a drop target. The drag-and-drop events still need a
            // subscriber before dropped files have any effect.
            DragDrop.SetAllowDrop(dropZone, true);

            // In the header grid, star and Auto columns keep the badge and count on the left and
            // push the Add and Clear buttons to the right.
            return Card(16,
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    Children = { InCell(inputHeader, 0), InCell(fileButtons, 1) }
                },
                dropZone);
        }

        private Control BuildCodecCard(NameScope scope)
        {
            // Each option keeps its display text in Content and a value string in Tag. Code that
            // reads the selection should use Tag. For example, choosing "Opus Medium" yields the
            // Tag "OpusMedium".
            PresetCombo = Named(scope, "PresetCombo", OptionCombo(
                ("Vorbis High", "VorbisQualityHigh"),
                ("Vorbis Medium", "VorbisQualityMedium"),
                ("Vorbis Low", "VorbisQualityLow"),
                ("Opus High", "OpusHigh"),
                ("Opus Medium", "OpusMedium"),
                ("PCM", "PCM"),
                ("ADPCM", "ADPCM")));
            // The "Original" entry is tagged "0", while every other entry's Tag is the plain
            // number in hertz, such as "44100".
            SampleRateCombo = Named(scope, "SampleRateCombo", OptionCombo(
                ("Original", "0"),
                ("48000 Hz", "48000"),
                ("44100 Hz", "44100"),
                ("32000 Hz", "32000"),
                ("22050 Hz", "22050")));
            // Here too, "Original" is tagged "0". Stereo is tagged "2" and Mono "1".
            ChannelsCombo = Named(scope, "ChannelsCombo", OptionCombo(
                ("Original", "0"),
                ("Stereo", "2"),
                ("Mono", "1")));

            // The three equal star columns get margins of 0/12, 6/6 and 12/0. That leaves 18 units
            // between neighbouring fields (12 + 6) and no extra space at the outer edges.
            var codecGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,*,*"),
                RowDefinitions = new RowDefinitions("Auto,Auto"),
                Children =
                {
                    InCell(LabeledField("Format", PresetCombo, new Thickness(0, 0, 12, 0)), 0, 0),
                    InCell(LabeledField("Sample Rate", SampleRateCombo, new Thickness(6, 0, 6, 0)), 1, 0),
                    InCell(LabeledField("Channels", ChannelsCombo, new Thickness(12, 0, 0, 0)), 2, 0)
                }
            };

            // The hint is static text on a tinted border and is not stored or changed in this
            // method.
            var hint = new Border
            {
                Background = SolidBrush(0xFF052E16),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 8),
                Child = Text("💡 48kHz Vorbis High recommended for WWE 2K", 11, 0xFF4ADE80)
            };

            // A StackPanel stretches its children across its width. Left alignment keeps the badge
            // only as wide as its text.
            var badge = Badge("⚙ CODEC", 0xFFA78BFA, "badge-purple");
            badge.HorizontalAlignment = HorizontalAlignment.Left;
            return Card(16, badge, codecGrid, hint);
        }

        /// <summary>
        /// VolumeSlider runs from −12 to +12 dB. BassBoostSlider runs from 0 to +12 dB, so bass can
        /// only be raised. Both start at 0, which matches the "0 dB" their text blocks show.
        /// </summary>
        private Control BuildEditingCard(NameScope scope)
        {
            VolumeText = Named(scope, "VolumeText", DecibelText());
            VolumeSlider = Named(scope, "VolumeSlider", DecibelSlider(-12));
            BassBoostText = Named(scope, "BassBoostText", DecibelText());
            BassBoostSlider = Named(scope, "BassBoostSlider", DecibelSlider(0));

            // Volume is built inline instead of with SliderRow because it has no frequency-band
            // pill. Its title and value still sit at opposite ends through star and Auto columns.
            var volumeRow = new StackPanel
            {
                Spacing = 10,
                Children =
                {
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                        Children = { InCell(Text("Volume", 13, 0xFFA1A1AA), 0), InCell(VolumeText, 1) }
                    },
                    VolumeSlider
                }
            };

            // Left alignment keeps the orange badge at its natural width inside the card's
            // stretching StackPanel.
            var badge = Badge("🎚 AUDIO EDITING", 0xFFFB923C, "badge-orange");
            badge.HorizontalAlignment = HorizontalAlignment.Left;
            // A spacing of 20 is wider than the other cards use, to separate the sliders from the
            // trim and preview panels.
            return Card(20,
                badge,
                volumeRow,
                SliderRow("Bass Boost", "100Hz", BassBoostText, BassBoostSlider),
                BuildTrimPanel(scope),
                BuildPreviewPanel(scope));
        }

        /// <summary>
        /// The start field starts as "0:00.000", while the end field is empty and shows the
        /// watermark "(full)". The three buttons are attached to MarkStart_Click, MarkEnd_Click and
        /// ResetTrim_Click.
        /// </summary>
        private Control BuildTrimPanel(NameScope scope)
        {
            DurationText = Named(scope, "DurationText", Text("Duration: --:--", 11, 0xFF71717A));
            TrimStartText = Named(scope, "TrimStartText", new TextBox { Text = "0:00.000", FontSize = 12 });
            MarkStartButton = Named(scope, "MarkStartButton", ClassedButton("small-btn", "Mark", MarkStart_Click));
            MarkStartButton.Margin = new Thickness(6, 0, 0, 0);
            TrimEndText = Named(scope, "TrimEndText", new TextBox { Watermark = "(full)", FontSize = 12 });
            MarkEndButton = Named(scope, "MarkEndButton", ClassedButton("small-btn", "Mark", MarkEnd_Click));
            MarkEndButton.Margin = new Thickness(6, 0, 0, 0);
            ResetTrimButton = Named(scope, "ResetTrimButton", ClassedButton("small-btn", "Reset", ResetTrim_Click));
            // Bottom alignment lines Reset up with the text boxes rather than with the Start and
            // End labels above them.
            ResetTrimButton.VerticalAlignment = VerticalAlignment.Bottom;
            ResetTrimButton.Margin = new Thickness(8, 0, 0, 0);

            // The title has no InCell call, so it stays in column 0, which is the grid default.
            // Placing the duration in column 2 right-aligns it.
            var trimHeader = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                Children =
                {
                    new TextBlock { Text = "✂ Trim", FontWeight = FontWeight.Medium, Foreground = SolidBrush(0xFFFAFAFA) },
                    InCell(DurationText, 2)
                }
            };

            // The right margin of 8 here and the left margin of 8 on the end panel leave 16 units
            // between the two inputs.
            var startPanel = new StackPanel
            {
                Spacing = 6,
                Margin = new Thickness(0, 0, 8, 0),
                Children =
                {
                    Label("Start"),
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                        Children = { TrimStartText, InCell(MarkStartButton, 1) }
                    }
                }
            };
            // Inside each grid, the text box takes the star column and its Mark button takes the
            // Auto column beside it.
            var endPanel = new StackPanel
            {
                Spacing = 6,
                Margin = new Thickness(8, 0, 0, 0),
                Children =
                {
                    Label("End"),
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                        Children = { TrimEndText, InCell(MarkEndButton, 1) }
                    }
                }
            };

            // Start and End share the width equally, and the Reset button takes only the width it
            // needs in the last column.
            var trimGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,*,Auto"),
                Children = { InCell(startPanel, 0), InCell(endPanel, 1), InCell(ResetTrimButton, 2) }
            };

            return InnerPanel(trimHeader, trimGrid);
        }

        /// <summary>
        /// The seeker has a range of 0 to 100 and starts at 0. Its panel starts hidden, Pause and
        /// Resume start hidden, and Stop starts disabled. Code elsewhere has to change these flags
        /// for those controls to appear or become usable.
        /// </summary>
        private Control BuildPreviewPanel(NameScope scope)
        {
            PreviewSeeker = Named(scope, "PreviewSeeker", new Slider { Minimum = 0, Maximum = 100, Value = 0 });
            PreviewTimeText = Named(scope, "PreviewTimeText", Text("0:00 / 0:00", 11, 0xFF71717A));
            PreviewTimeText.Margin = new Thickness(12, 0, 0, 0);
            PreviewTimeText.VerticalAlignment = VerticalAlignment.Center;
            PreviewSeekerPanel = Named(scope, "PreviewSeekerPanel", new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                IsVisible = false,
                Children = { InCell(PreviewSeeker, 0), InCell(PreviewTimeText, 1) }
            });

            PreviewButton = Named(scope, "PreviewButton", ClassedButton("action-btn", "▶ Preview", Preview_Click));
            // Adds a tooltip saying that Preview plays the audio with the current settings
            // applied.
            ToolTip.SetTip(PreviewButton, "Play with current settings applied");
            PlayOriginalButton = Named(scope, "PlayOriginalButton", ClassedButton("small-btn", "🔊 Original", PlayOriginal_Click));
            // Adds a tooltip saying that Original plays the source audio without any adjustments.
            ToolTip.SetTip(PlayOriginalButton, "Play the source audio without any adjustments");
            PausePreviewButton = Named(scope, "PausePreviewButton", ClassedButton("small-btn", "⏸", PausePreview_Click));
            // Pause and Resume share the same position in the row, so only the one that matches
            // the playback state needs to be visible.
            PausePreviewButton.IsVisible = false;
            ResumePreviewButton = Named(scope, "ResumePreviewButton", ClassedButton("small-btn", "▶", ResumePreview_Click));
            ResumePreviewButton.IsVisible = false;
            StopPreviewButton = Named(scope, "StopPreviewButton", ClassedButton("small-btn", "⬛ Stop", StopPreview_Click));
            StopPreviewButton.IsEnabled = false;
            // The status text starts empty, so it takes no visible space until code sets it.
            PreviewStatusText = Named(scope, "PreviewStatusText", Text("", 11, 0xFF71717A));
            PreviewStatusText.VerticalAlignment = VerticalAlignment.Center;
            PreviewStatusText.Margin = new Thickness(8, 0, 0, 0);

            // A one-unit-wide border acts as a vertical divider between the playback buttons and
            // the seek buttons. The seek buttons are attached to SeekBack_Click and
            // SeekForward_Click and are not kept in fields.
            var controls = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Children =
                {
                    PreviewButton,
                    PlayOriginalButton,
                    PausePreviewButton,
                    ResumePreviewButton,
                    StopPreviewButton,
                    new Border { Width = 1, Background = SolidBrush(0xFF27272A), Margin = new Thickness(4, 0) },
                    ClassedButton("small-btn", "⏪ -5s", SeekBack_Click),
                    ClassedButton("small-btn", "+5s ⏩", SeekForward_Click),
                    PreviewStatusText
                }
            };

            // The preview panel stacks its title, the hidden seeker panel and the control row with
            // the same 12-unit spacing that InnerPanel gives the trim panel.
            return InnerPanel(
                new TextBlock { Text = "▶ Preview", FontWeight = FontWeight.Medium, Foreground = SolidBrush(0xFFFAFAFA) },
                PreviewSeekerPanel,
                controls);
        }

        /// <summary>
        /// The banner button sets its colours, padding and cursor directly instead of using a style
        /// class, and its Click is attached to OpenEditor_Click.
        /// </summary>
        private Control BuildEditorBanner(NameScope scope)
        {
            OpenEditorButton = Named(scope, "OpenEditorButton", new Button
            {
                Content = "Open Editor",
                Background = SolidBrush(0xFF1E3A5F),
                Foreground = SolidBrush(0xFF93C5FD),
                FontWeight = FontWeight.SemiBold,
                Padding = new Thickness(20, 10),
                CornerRadius = new CornerRadius(8),
                FontSize = 12,
                Cursor = new Cursor(StandardCursorType.Hand),
                VerticalAlignment = VerticalAlignment.Center
            });
            OpenEditorButton.Click += OpenEditor_Click;

            // Wrapping lets the long description break across lines in the star column instead of
            // pushing the button out of view. An opacity of 0.7 dims it below the title.
            var description = Text("Waveform timeline with splicing, fades, per-region EQ, crossfades, and more", 10, 0xFF3B82F6);
            description.Opacity = 0.7;
            description.TextWrapping = TextWrapping.Wrap;

            var info = new StackPanel
            {
                Spacing = 2,
                Children =
                {
                    Text("🎬 Advanced Editor", 13, 0xFF60A5FA, FontWeight.SemiBold),
                    description
                }
            };

            // The banner has a 16-unit bottom margin of its own because the body StackPanel uses
            // zero spacing.
            return new Border
            {
                Background = SolidBrush(0xFF0C1425),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(14),
                BorderBrush = SolidBrush(0xFF1E3A5F),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 0, 16),
                Child = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    Children = { InCell(info, 0), InCell(OpenEditorButton, 1) }
                }
            };
        }

        /// <summary>
        /// All four EQ sliders run from −12 to +12 dB in steps of 1. Reset All EQ is attached to
        /// ResetEQ_Click.
        /// </summary>
        private Control BuildEqualizerExpander(NameScope scope)
        {
            TrebleText = Named(scope, "TrebleText", DecibelText());
            TrebleSlider = Named(scope, "TrebleSlider", DecibelSlider(-12));
            PresenceText = Named(scope, "PresenceText", DecibelText());
            PresenceSlider = Named(scope, "PresenceSlider", DecibelSlider(-12));
            WarmthText = Named(scope, "WarmthText", DecibelText());
            WarmthSlider = Named(scope, "WarmthSlider", DecibelSlider(-12));
            SubBassText = Named(scope, "SubBassText", DecibelText());
            SubBassSlider = Named(scope, "SubBassSlider", DecibelSlider(-12));

            var resetButton = ClassedButton("small-btn", "Reset All EQ", ResetEQ_Click);
            resetButton.HorizontalAlignment = HorizontalAlignment.Left;

            var header = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 12,
                Children =
                {
                    new Border
                    {
                        // Uses the badge class for its shape. The local Background takes priority
                        // over the badge style's background, which gives this badge its own colour
                        // without a colour class.
                        Classes = { "badge" },
                        Background = SolidBrush(0xFF1E1B4B),
                        Child = Text("🎛 ADVANCED EQ", 11, 0xFF818CF8, FontWeight.SemiBold)
                    },
                    new TextBlock
                    {
                        Text = "Audio Restoration",
                        FontSize = 12,
                        Foreground = SolidBrush(0xFF71717A),
                        VerticalAlignment = VerticalAlignment.Center
                    }
                }
            };

            // The content border copies the card look (16 radius, 1-unit border) instead of using
            // the card class. This avoids the class's 12-unit bottom margin and sets a 12-unit top
            // gap below the header.
            var content = new Border
            {
                Background = SolidBrush(0xFF0F0F10),
                CornerRadius = new CornerRadius(16),
                Padding = new Thickness(20),
                Margin = new Thickness(0, 12, 0, 0),
                BorderBrush = SolidBrush(0xFF1A1A1C),
                BorderThickness = new Thickness(1),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Child = new StackPanel
                {
                    Spacing = 20,
                    Children =
                    {
                        SliderRow("Treble (High)", "8kHz+", TrebleText, TrebleSlider),
                        SliderRow("Presence (Mid)", "2-4kHz", PresenceText, PresenceSlider),
                        SliderRow("Warmth (Low Mid)", "200-500Hz", WarmthText, WarmthSlider),
                        SliderRow("Sub Bass", "60Hz", SubBassText, SubBassSlider),
                        resetButton
                    }
                }
            };

            // The expander starts collapsed. The sliders are built and assigned anyway, so their
            // fields are set even if the section is never opened.
            return new Expander
            {
                IsExpanded = false,
                Margin = new Thickness(0, 0, 0, 16),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Header = header,
                Content = content
            };
        }

        /// <summary>
        /// The folder box is read-only, so its text can only be set by code, such as the Browse
        /// handler. While it is empty, the watermark "Same as input file" shows.
        /// </summary>
        private Control BuildOutputCard(NameScope scope)
        {
            OutputFolderText = Named(scope, "OutputFolderText", new TextBox
            {
                IsReadOnly = true,
                Watermark = "Same as input file"
            });
            var browseButton = ClassedButton("action-btn", "Browse...", BrowseOutput_Click);
            browseButton.Margin = new Thickness(12, 0, 0, 0);

            // The checkbox starts checked.
            OpenFolderCheck = Named(scope, "OpenFolderCheck", new CheckBox
            {
                Content = "Open folder when complete",
                IsChecked = true,
                Foreground = SolidBrush(0xFFA1A1AA)
            });

            var badge = Badge("💾 OUTPUT", 0xFF4ADE80, "badge-green");
            badge.HorizontalAlignment = HorizontalAlignment.Left;
            return Card(12,
                badge,
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    Children = { InCell(OutputFolderText, 0), InCell(browseButton, 1) }
                },
                OpenFolderCheck);
        }

        /// <summary>
        /// The progress bar starts hidden and determinate at a value of 0, and the progress text
        /// starts empty. Both are kept in fields so conversion progress can be shown.
        /// </summary>
        private Control BuildFooter(NameScope scope)
        {
            ConvertProgress = Named(scope, "ConvertProgress", new ProgressBar
            {
                Width = 140,
                Height = 6,
                IsIndeterminate = false,
                Value = 0,
                IsVisible = false,
                Foreground = SolidBrush(0xFF22C55E),
                Background = SolidBrush(0xFF27272A)
            });
            ProgressText = Named(scope, "ProgressText", Text("", 12, 0xFF71717A));
            ProgressText.VerticalAlignment = VerticalAlignment.Center;

            var progressPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalAlignment = VerticalAlignment.Center,
                Children = { ConvertProgress, ProgressText }
            };

            // Reset Project and Configure Wwise are attached to ResetProject_Click and
            // ConfigureWwise_Click. Their right margins of 8 and 16 space them from the next
            // column.
            var resetProjectButton = ClassedButton("small-btn", "Reset Project", ResetProject_Click);
            resetProjectButton.Margin = new Thickness(0, 0, 8, 0);
            var configureButton = ClassedButton("small-btn", "Configure Wwise", ConfigureWwise_Click);
            configureButton.Margin = new Thickness(0, 0, 16, 0);

            // Only ConvertButton is stored. The Cancel button beside it is created inline and
            // attached to Cancel_Click.
            ConvertButton = Named(scope, "ConvertButton", ClassedButton("primary-btn", "Convert to WEM", Convert_Click));
            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 12,
                Children = { ClassedButton("action-btn", "Cancel", Cancel_Click), ConvertButton }
            };

            // With columns of star, Auto, Auto and Auto, the progress area takes the leftover
            // width on the left and the three button groups stay pinned to the right edge.
            return new Border
            {
                Background = SolidBrush(0xFF0F0F10),
                Padding = new Thickness(20, 12),
                BorderBrush = SolidBrush(0xFF1A1A1C),
                BorderThickness = new Thickness(0, 1, 0, 0),
                Child = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto"),
                    Children =
                    {
                        InCell(progressPanel, 0),
                        InCell(resetProjectButton, 1),
                        InCell(configureButton, 2),
                        InCell(actions, 3)
                    }
                }
            };
        }

        /// <summary>
        /// Children appear in the order passed, stacked with the given spacing inside a border
        /// tagged "card", so the card style supplies background, padding and margin.
        /// </summary>
        private static Border Card(double spacing, params Control[] children)
        {
            var panel = new StackPanel { Spacing = spacing };
            panel.Children.AddRange(children);
            return new Border { Classes = { "card" }, Child = panel };
        }

        /// <summary>
        /// Wraps children in a darker rounded border with a fixed spacing of 12. The trim and
        /// preview sections use it as nested panels inside a card.
        /// </summary>
        private static Border InnerPanel(params Control[] children)
        {
            var panel = new StackPanel { Spacing = 12 };
            panel.Children.AddRange(children);
            return new Border
            {
                Background = SolidBrush(0xFF18181B),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(16),
                Child = panel
            };
        }

        /// <summary>
        /// colorClass is added after "badge", so the colour style's background replaces the default
        /// badge background. For example, "badge-blue" gives the INPUT badge its background.
        /// </summary>
        private static Border Badge(string text, uint textColor, string colorClass)
        {
            return new Border
            {
                Classes = { "badge", colorClass },
                Child = Text(text, 11, textColor, FontWeight.SemiBold)
            };
        }

        /// <summary>
        /// Stacks the caption above the field with 8 units between them. The caller's margin
        /// controls how the field is spaced against its neighbours.
        /// </summary>
        private static StackPanel LabeledField(string label, Control field, Thickness margin)
        {
            return new StackPanel
            {
                Spacing = 8,
                Margin = margin,
                Children = { Label(label), field }
            };
        }

        /// <summary>
        /// The header columns are Auto, Auto, star and Auto. Title and band pill sit left, column 2
        /// stays empty as filler, and the value text is pushed to the right edge.
        /// </summary>
        private static StackPanel SliderRow(string title, string band, TextBlock valueText, Slider slider)
        {
            var header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto") };
            header.Children.Add(InCell(Text(title, 13, 0xFFA1A1AA), 0));
            header.Children.Add(InCell(new Border
            {
                Background = SolidBrush(0xFF27272A),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(8, 4),
                Margin = new Thickness(10, 0, 0, 0),
                Child = Text(band, 10, 0xFF71717A)
            }, 1));
            header.Children.Add(InCell(valueText, 3));
            return new StackPanel { Spacing = 10, Children = { header, slider } };
        }

        /// <summary>
        /// Each tuple becomes a ComboBoxItem with the text as Content and the value string as Tag.
        /// Setting SelectedIndex to 0 makes the first tuple the default selection.
        /// </summary>
        private static ComboBox OptionCombo(params (string Content, string Tag)[] options)
        {
            var combo = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
            foreach (var (content, tag) in options)
                combo.Items.Add(new ComboBoxItem { Content = content, Tag = tag });
            combo.SelectedIndex = 0;
            return combo;
        }

        /// <summary>
        /// Adds the style class and subscribes onClick in a single step, so every button made here
        /// has a look and a handler before it is placed.
        /// </summary>
        private static Button ClassedButton(string styleClass, string content, EventHandler<RoutedEventArgs> onClick)
        {
            var button = new Button { Content = content };
            button.Classes.Add(styleClass);
            button.Click += onClick;
            return button;
        }

        /// <summary>
        /// The initial "0 dB" matches the starting value of 0 that every DecibelSlider uses.
        /// </summary>
        private static TextBlock DecibelText()
        {
            return Text("0 dB", 13, 0xFF22C55E, FontWeight.SemiBold);
        }

        /// <summary>
        /// The maximum is always +12 and the value starts at 0. Snapping with a tick frequency of 1
        /// limits the value to whole decibels. For example, a minimum of −12 allows 25 positions.
        /// </summary>
        private static Slider DecibelSlider(double minimum)
        {
            return new Slider
            {
                Minimum = minimum,
                Maximum = 12,
                Value = 0,
                TickFrequency = 1,
                IsSnapToTickEnabled = true
            };
        }

        /// <summary>
        /// Creates a TextBlock that takes its size, colour and centring from the label style.
        /// </summary>
        private static TextBlock Label(string text)
        {
            return new TextBlock { Text = text, Classes = { "label" } };
        }

        /// <summary>
        /// When weight is null, FontWeight is left unset, so the control's default weight or any
        /// matching style applies.
        /// </summary>
        private static TextBlock Text(string text, double fontSize, uint color, FontWeight? weight = null)
        {
            var block = new TextBlock { Text = text, FontSize = fontSize, Foreground = SolidBrush(color) };
            if (weight.HasValue)
                block.FontWeight = weight.Value;
            return block;
        }

        /// <summary>
        /// Returns the same control with its generic type kept, so it can be placed directly inside
        /// collection initializers. Row defaults to 0 for grids that have only one row.
        /// </summary>
        private static T InCell<T>(T control, int column, int row = 0) where T : Control
        {
            Grid.SetColumn(control, column);
            Grid.SetRow(control, row);
            return control;
        }

        /// <summary>
        /// Sets Name and registers the element in the shared scope under that same name, so names
        /// must be unique across all builders.
        /// </summary>
        private static T Named<T>(NameScope scope, string name, T element) where T : StyledElement
        {
            element.Name = name;
            scope.Register(name, element);
            return element;
        }

        /// <summary>
        /// The selector function builds the match target. Each tuple becomes one Setter, in the
        /// order given.
        /// </summary>
        private static Style CreateStyle(Func<Selector, Selector> selector, params (AvaloniaProperty Property, object Value)[] setters)
        {
            var style = new Style(selector);
            foreach (var (property, value) in setters)
                style.Setters.Add(new Setter(property, value));
            return style;
        }

        /// <summary>
        /// The uint is read as ARGB with alpha in the top byte. For example, 0x00FFFFFF has an
        /// alpha of 0 and is fully transparent, and 0xFF values are opaque.
        /// </summary>
        private static IBrush SolidBrush(uint color) => new ImmutableSolidColorBrush(color);
    }
}
