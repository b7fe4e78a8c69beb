using System.Collections;
using UnityEngine;

/// <summary>
/// Running out of Whisps. When a trainer beats the player, half of the
/// credits he was carrying are handed over; the banked credits are left
/// alone. He is then carried back to the last rest point he stepped on,
/// if one is known, and his party is healed.
/// </summary>
public static class Blackout
{
    public const float FractionLost = 0.5f;

    public static bool Pending { get; private set; }

    /// <summary>
    /// Whether the battle that ended in this blackout was a trainer fight.
    /// Only then are credits lost.
    /// </summary>
    public static bool WasTrainerBattle { get; private set; }

    /// <summary>
    /// Requested rather than run: the watcher waits until the battle screen,
    /// dialogue and anything else blocking play are gone before it starts.
    /// </summary>
    public static void Request(bool trainerBattle = false)
    {
        Pending = true;
        WasTrainerBattle = trainerBattle;
        Debug.Log("Blackout requested (trainer battle: " + trainerBattle + ").");
        // This only starts the watcher. The blackout runs later, from its Update.
        Watcher.Ensure();
    }

    /// <summary>Throws away a blackout that is waiting.</summary>
    public static void Cancel()
    {
        Pending = false;
        WasTrainerBattle = false;
    }

    /// <summary>What the next trainer blackout would take, for saying it aloud before the fight is entered rather than after.</summary>
    public static int AmountThatWouldBeLost()
    {
        // The result is floored, so 75 credits lose 37, and carrying 0 or 1 credit loses nothing.
        return Mathf.FloorToInt(PlayerWallet.Credits * FractionLost);
    }

    private class Watcher : MonoBehaviour
    {
        private static Watcher instance;
        private bool running;

        public static void Ensure()
        {
            // Only one watcher exists. It survives room loads, so a blackout still runs after the
            // scene changes.
            if (instance != null) return;
            GameObject go = new GameObject("BlackoutWatcher");
            DontDestroyOnLoad(go);
            instance = go.AddComponent<Watcher>();
        }

        void Update()
        {
            // While a run is going, a new request waits. Pending is cleared when a run starts, so
            // a request made during it runs once this one ends.
            if (!Pending || running) return;
            // Wait until the player is back in control: no battle screen
            // in front of it, no dialogue, nothing blocking.
            if (GameplayInput.Blocked || BattleScreen.InBattle || DialogueGate.IsSpeaking) return;

            StartCoroutine(Run());
        }

        private IEnumerator Run()
        {
            running = true;
            Pending = false;

            // The flag is read and cleared at the start, so a later non-trainer blackout cannot
            // inherit it.
            bool trainer = Blackout.WasTrainerBattle;
            Blackout.WasTrainerBattle = false;

            // Keeps the player from moving while this runs.
            GameplayInput.CutscenePlaying = true;

            yield return new WaitForSeconds(1.2f); // let the battle screen finish closing

            if (trainer)
            {
                int lost = Blackout.AmountThatWouldBeLost();
                if (lost > 0)
                {
                    // Credits are spent before the sentence is built, so "left" says what remains
                    // after the loss.
                    PlayerWallet.Spend(lost);
                    string banked = PlayerWallet.BankedCredits > 0
                        ? " " + Taal.Tekst("The {0} in your account was not touched.", PlayerWallet.BankedCredits)
                        : "";
                    string said = Taal.Tekst("You hand over half of what you were carrying. {0} credits gone, and {1} left.", lost, PlayerWallet.Credits) + banked;

                    Debug.Log("Blackout: " + lost + " credits lost, " + PlayerWallet.Credits + " left.");
                    yield return SapiSpeech.SpeakAndWait(said);
                }
                else
                {
                    // Nothing to take, but it is still said.
                    SapiSpeech.Speak(Taal.Tekst("You have nothing on you worth taking."));
                    yield return new WaitForSeconds(3f);
                }
            }

            bool moved = false;

            // Back to where the player last stepped on a rest point; with no
            // rest point known he comes round where he stands.
            if (RestPoint.Known && LevelLoader.Instance != null)
            {
                SapiSpeech.Speak(Taal.Tekst("Somebody gets you as far as {0}.", Taal.Tekst(RestPoint.DisplayName)));
                yield return new WaitForSeconds(3f);
                // This falls back to waking where the player fell if the room cannot be loaded.
                moved = LevelLoader.Instance.LoadRoom(RestPoint.RoomId, RestPoint.Position, RestPoint.Facing);
                if (!moved)
                {
                    Debug.LogError("Blackout: could not load the rest point room '" + RestPoint.RoomId + "'.");
                    SapiSpeech.Speak(Taal.Tekst("You come round where you fell."));
                    yield return new WaitForSeconds(2.5f);
                }
            }
            else
            {
                SapiSpeech.Speak(Taal.Tekst("You come round where you fell."));
                yield return new WaitForSeconds(2.5f);
            }

            // The party is healed in every case, moved or not. Only the sentence differs.
            PlayerParty.HealAll();
            SapiSpeech.Speak(moved
                ? Taal.Tekst("Your Whisps have been seen to, and they are all well again.")
                : Taal.Tekst("Your Whisps pick themselves up, and they are all well again.")
            );

            Debug.Log("Blackout done. Moved: " + moved + ", credits now " + PlayerWallet.Credits + ".");

            // A short margin before movement is back.
            yield return new WaitForSeconds(3f);

            // Input is released only after the final wait, and running is cleared last, so a
            // waiting request cannot start before then.
            GameplayInput.CutscenePlaying = false;
            running = false;
        }
    }
}
