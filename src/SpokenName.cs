using UnityEngine;

/// Who is speaking, for the subtitle's speaker line.
///
/// The LevelLoader assigns a readable name -- this only carries it, and only falls back when
/// none is present.
public class SpokenName : MonoBehaviour
{
    public string value;

    public static string Of(Transform thing) { return Of(thing, null); }

    // `Of(transform, "the keeper")`: a thing without an assigned name is called by the given
    // fallback, and only without either does it become 'Your target'.
    public static string Of(Transform thing, string terugval)
    {
        // With no object there is no warning; the fallback, or else 'Your target', is used.
        if (thing == null) return Taal.Tekst(string.IsNullOrEmpty(terugval) ? "Your target" : terugval);
        SpokenName s = thing.GetComponent<SpokenName>();
        if (s != null && !string.IsNullOrEmpty(s.value)) return Taal.Tekst(s.value);
        if (!string.IsNullOrEmpty(terugval)) return Taal.Tekst(terugval);
        // Only reached when there is neither an assigned name nor a fallback.
        Debug.LogWarning("SpokenName: '" + thing.name + "' heeft er geen; dit hoort door LevelLoader gezet te worden.");
        return Taal.Tekst("Your target");
    }

    public static void Give(GameObject thing, string spokenName, string fallbackName)
    {
        // The given name wins over the fallback. If both are empty, nothing is added or changed,
        // and any existing value stays.
        string chosen = !string.IsNullOrEmpty(spokenName) ? spokenName : fallbackName;
        if (thing == null || string.IsNullOrEmpty(chosen)) return;
        var name = thing.GetComponent<SpokenName>();
        if (name == null) name = thing.AddComponent<SpokenName>();
        name.value = chosen;
    }
}
