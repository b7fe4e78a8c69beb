using UnityEngine;

/// <summary>
/// Two keys for the two numbers in the wallet.
///
/// C says how much is on you, and C with Control says what is in the bank.
/// C with Shift says nothing.
/// </summary>
public class WalletReader : MonoBehaviour
{
    /// <summary>
    /// Runs before the first scene loads, and DontDestroyOnLoad keeps the one reader alive across
    /// scene changes.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Create()
    {
        GameObject go = new GameObject("WalletReader");
        DontDestroyOnLoad(go);
        go.AddComponent<WalletReader>();
    }

    void Update()
    {
        if (GameplayInput.Blocked)
            return;

        // Modifiers are read every frame but only matter on the frame C goes down.
        bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        bool ctrl = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);

        if (!Input.GetKeyDown(KeyCode.C))
            return;

        /// Shift with C stays silent.
        if (shift)
            return;

        // Shift is checked first, so Shift with Control also stays silent.
        if (ctrl)
            SpeakBank();
        else
            SpeakPocket();
    }

    public static string PocketLine()
    {
        int credits = PlayerWallet.Credits;
        // Zero and negative balances both give the not-carrying line.
        return credits > 0 ? Taal.Tekst("{0} credits on you.", credits)
                           : Taal.Tekst("You are not carrying any credits.");
    }

    public static string BankLine()
    {
        int banked = PlayerWallet.BankedCredits;
        return banked > 0 ? Taal.Tekst("{0} credits in your account.", banked)
                          : Taal.Tekst("Your account is empty.");
    }

    static void SpeakPocket() { SapiSpeech.Speak(PocketLine()); }

    static void SpeakBank() { SapiSpeech.Speak(BankLine()); }

}
