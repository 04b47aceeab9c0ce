namespace SoundFactory.Services;

public class SoundDatabaseService
{
}

