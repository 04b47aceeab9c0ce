namespace SoundFactory.Views.Controls;

public class VirtualCursorControl : Avalonia.Controls.Control
{
}

