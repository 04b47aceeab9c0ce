namespace SoundFactory.Models;

/// <summary>A category of the sound list with the number of sounds in it.</summary>
public class CategoryItem
{
    public string Name { get; }
    public int Count { get; }

    public CategoryItem(string name, int count)
    {
        Name = name;
        Count = count;
    }

    public override string ToString() => $"{Name} ({Count})";
}
