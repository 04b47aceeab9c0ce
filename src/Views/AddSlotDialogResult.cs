namespace SoundFactory.Views;

public class AddSlotDialogResult
{
}

public class AddSlotEntry
{
}

