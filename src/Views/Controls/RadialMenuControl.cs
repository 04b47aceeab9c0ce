namespace SoundFactory.Views.Controls;

public class RadialMenuControl : Avalonia.Controls.Control
{
}

public class RadialMenuItem
{
}

