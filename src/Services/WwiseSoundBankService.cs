namespace SoundFactory.Services;

public class MusicPackResult
{
}

public class SoundBankInfo
{
}

