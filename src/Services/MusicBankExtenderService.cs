namespace SoundFactory.Services;

public class MusicBankExtenderService
{
}

