namespace SoundFactory.Services;

public class WwiseInstallation
{
}

