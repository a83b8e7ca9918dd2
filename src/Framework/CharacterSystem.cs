using Belvirex.Foundation;
using Newtonsoft.Json;

namespace Belvirex.Framework;

/// <summary>
/// Keeps one Character instance per character, each saved in its own folder under the storage folder.
/// </summary>
public class CharacterSystem
{
    private const string CharacterFileName = "character.json";

    private readonly List<Character> characters = [];
    private readonly object listLock = new();

    public event Action? CharacterListChanged;
    public event Func<Character, Task>? CharacterChangedAsync;

    /// <summary>
    /// Reads the saved characters; start-up runs it, so a damaged file shows as a start-up error rather
    /// than breaking every page that injects this system. Start-up runs again for each new window, so a
    /// character already listed keeps its instance.
    /// </summary>
    public void LoadCharacters()
    {
        foreach (var folder in Directory.EnumerateDirectories(BelvirexPath.StorageFolderPath))
        {
            var filePath = Path.Combine(folder, CharacterFileName);
            if (!File.Exists(filePath))
                continue;
            var character = JsonConvert.DeserializeObject<Character>(File.ReadAllText(filePath))!;
            lock (listLock)
            {
                if (!characters.Any(c => c.StorageKey == character.StorageKey))
                    characters.Add(character);
            }
        }
    }

    public static string GetCharacterFolderPath(Character character) =>
        Path.Combine(BelvirexPath.StorageFolderPath, character.StorageKey);

    public List<Character> GetAllCharacters()
    {
        lock (listLock)
            return [.. characters];
    }

    /// <summary>
    /// Makes a character without saving it; SaveCharacter adds it to the list. A name whose folder is
    /// taken (compared as Windows does, ignoring case) gives the existing character, so saving it cannot
    /// overwrite that character's file.
    /// </summary>
    public Character CreateCharacter(string name)
    {
        var character = new Character { Name = name };
        return GetAllCharacters().FirstOrDefault(c => string.Equals(c.StorageKey, character.StorageKey, StringComparison.OrdinalIgnoreCase)) ?? character;
    }

    public void SaveCharacter(Character character)
    {
        var folder = Directory.CreateDirectory(GetCharacterFolderPath(character)).FullName;
        File.WriteAllText(Path.Combine(folder, CharacterFileName), JsonConvert.SerializeObject(character, Formatting.Indented));

        bool isNew;
        lock (listLock)
        {
            isNew = !characters.Contains(character);
            if (isNew)
                characters.Add(character);
        }
        if (isNew)
            CharacterListChanged?.Invoke();
        RaiseCharacterChanged(character);
    }

    /// <summary>
    /// Reads the saved fields back into the same instance, so every page holding it shows them.
    /// </summary>
    public void LoadCharacter(Character character)
    {
        var filePath = Path.Combine(GetCharacterFolderPath(character), CharacterFileName);
        var saved = JsonConvert.DeserializeObject<Character>(File.ReadAllText(filePath))!;
        character.Description = saved.Description;
        character.Prompt = saved.Prompt;
        character.Birthday = saved.Birthday;
        character.AutoActivate = saved.AutoActivate;
        // The set is refilled rather than replaced, since the module views hold the character's own set.
        character.Modules.Clear();
        character.Modules.UnionWith(saved.Modules);
        RaiseCharacterChanged(character);
    }

    public void DeleteCharacter(Character character)
    {
        var folder = GetCharacterFolderPath(character);
        if (Directory.Exists(folder))
            Directory.Delete(folder, true);
        lock (listLock)
            characters.Remove(character);
        CharacterListChanged?.Invoke();
    }

    private void RaiseCharacterChanged(Character character)
    {
        if (CharacterChangedAsync is { } handlers)
            _ = Task.WhenAll(handlers.GetInvocationList().Cast<Func<Character, Task>>().Select(h => h(character)));
    }
}
