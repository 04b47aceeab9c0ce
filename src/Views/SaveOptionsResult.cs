namespace SoundFactory.Views;

public class SaveOptionsResult
{
}

