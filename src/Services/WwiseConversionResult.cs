namespace SoundFactory.Services;

public class WwiseConversionResult
{
}

