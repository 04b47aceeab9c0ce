namespace SoundFactory.Services;

public class TranscribeService
{
}

