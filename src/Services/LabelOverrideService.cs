namespace SoundFactory.Services;

public class LabelOverrideService
{
}

