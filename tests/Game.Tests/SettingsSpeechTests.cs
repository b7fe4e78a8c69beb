/*
 * Checks the settings file, how menus speak their lines, captions for unrecorded dialogue and the
 * wait for a recording, all through the game's own entry points. The constructor gives each test a
 * fresh data folder and a menu host, cancels any open menu and lets enough frames pass that an
 * earlier line no longer counts as just spoken. Dispose undoes the dialogue switches and leaves
 * fresh defaults for the next test. Host runs coroutines, and Then marks when a wait has finished.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;
using Xunit;

/// <summary>
/// The settings file, the spoken-line bookkeeping menus rely on, captions, and the wait for a
/// recording, each through the game's own callers.
/// </summary>
public class SettingsSpeechTests : IDisposable
{
    private readonly string folder;

    /// <summary>A fresh world and data folder, the settings read from it (none yet), and a menu host.</summary>
    public SettingsSpeechTests()
    {
        folder = TestWorld.Fresh();
        // There is no settings file yet, so Reload gives the defaults each test starts from.
        AudioSettings.Reload();
        new GameObject("Menus").AddComponent<AccessibleMenu>();
        while (AccessibleMenu.IsOpen) AccessibleMenu.CancelForTesting();
        // The frame count starts again with each fresh world; a line from an earlier test must
        // not count as just said.
        TestWorld.Until(() => Time.frameCount > SapiSpeech.LastSpokenFrame + 2, 10000f);
    }

    public void Dispose()
    {
        while (AccessibleMenu.IsOpen) AccessibleMenu.CancelForTesting();
        DialogueAdvance.PretendInstantForTesting = false;
        DialogueAdvance.PretendRequestedForTesting = false;
        DialogueGate.IsSpeaking = false;
        // Leave later tests a fresh folder, with the defaults and no language chosen.
        TestWorld.Fresh();
        AudioSettings.Reload();
    }

    /// <summary>Runs coroutines for a test.</summary>
    private class Host : MonoBehaviour
    {
    }

    [Fact]
    public void ASettingChosenInTheMenuSurvivesARestart()
    {
        // The default is on, so the menu choice below has something to change.
        Assert.True(AudioSettings.TrainerIntroVoice);
        SettingsMenu.Open(() => { });
        // The sixteenth settings option opens the list that holds the Off choice below.
        Assert.True(AccessibleMenu.Choose(AccessibleMenu.OpenOptions[15]));
        Assert.True(AccessibleMenu.Choose("Off: straight into the battle"));

        // Reloading reads from disk, so the value below shows the choice was written to
        // settings.json.
        AudioSettings.Reload();

        Assert.True(File.Exists(Path.Combine(folder, "settings.json")));
        Assert.False(AudioSettings.TrainerIntroVoice);
        // The menu title still starts with the line that confirms the choice.
        Assert.StartsWith("Trainers will not speak before a battle.", AccessibleMenu.CurrentTitle);
    }

    [Fact]
    public void ResetToDefaultsKeepsTheLanguage()
    {
        AudioSettings.SetLanguage((int)Taal.Keuze.Nederlands);
        AudioSettings.SetChatMode(AudioSettings.Chat.Off);
        // Reset must put chat mode back to Speak and leave the language alone; the reload shows
        // both were saved.
        AudioSettings.ResetToDefaults();
        AudioSettings.Reload();

        Assert.Equal(AudioSettings.Chat.Speak, AudioSettings.ChatMode);
        Assert.Equal((int)Taal.Keuze.Nederlands, AudioSettings.Language);
        // Taal.Nu follows the saved language after the reload.
        Assert.Equal(Taal.Keuze.Nederlands, Taal.Nu);
    }

    [Fact]
    public void ABrokenSettingsFileGivesTheDefaults()
    {
        // Text that is not valid JSON.
        File.WriteAllText(Path.Combine(folder, "settings.json"), "{ not json");
        AudioSettings.Reload();

        // The unreadable file falls back to the defaults: mouse and keyboard, no voice source
        // chosen, and StemKeuze.Nodig set.
        Assert.Equal(AudioSettings.Controls.MouseKeyboard, AudioSettings.ControlScheme);
        Assert.False(AudioSettings.VoiceSourceChosen);
        Assert.True(StemKeuze.Nodig);
    }

    [Fact]
    public void AMenuSaysItsTitleAndEachOptionItMovesTo()
    {
        AccessibleMenu.Open("Bag", new System.Collections.Generic.List<string> { "Potion", "Rope" }, i => { });
        // Opening speaks the title and the first option as one line, in the same frame.
        Assert.Equal("Bag. Potion", SapiSpeech.LastSpoken);
        Assert.Equal(Time.frameCount, SapiSpeech.LastSpokenFrame);

        Input.Press(KeyCode.DownArrow);
        TestWorld.Frames(1);

        // Moving down speaks only the new option, without the title.
        Assert.Equal("Rope", SapiSpeech.LastSpoken);
        Assert.Equal(Time.frameCount, SapiSpeech.LastSpokenFrame);
    }

    [Fact]
    public void OnlyALineFromTheFrameBeforeIsRepeatedAheadOfAMenu()
    {
        var options = new System.Collections.Generic.List<string> { "Potion" };
        SapiSpeech.Speak("Caught it");
        TestWorld.Frames(1);
        AccessibleMenu.Open("Bag", options, i => { });
        // A line spoken one frame before the menu opens is put ahead of the title, joined with a
        // full stop.
        Assert.Equal("Caught it. Bag. Potion", SapiSpeech.LastSpoken);

        AccessibleMenu.CancelForTesting();
        SapiSpeech.Speak("Caught it");
        // Three frames later the line is too old, and the menu speaks only its own title and
        // option.
        TestWorld.Frames(3);
        AccessibleMenu.Open("Bag", options, i => { });
        Assert.Equal("Bag. Potion", SapiSpeech.LastSpoken);
    }

    [Fact]
    public void AnUnrecordedLineIsCaptionedWithItsSpeakerAndSpoken()
    {
        // Dialogue advances at once, and the repeat store is cleared so that LaatsteSoort reflects
        // only this line.
        DialogueAdvance.PretendInstantForTesting = true;
        Herhaling.VergeetVoorTesting();
        new GameObject("Host").AddComponent<Host>()
            .StartCoroutine(SceneDialogue.Play(null, "Mind the gap.", Vector3.zero, "Marda"));
        TestWorld.Frames(2);

        // The screen shows the bare line, while the history and the spoken line carry the
        // speaker's name in front.
        Assert.Equal("Mind the gap.", ScreenText.LastShown);
        Assert.Equal("Marda: Mind the gap.", ScreenText.History[0]);
        Assert.Equal("Marda: Mind the gap.", SapiSpeech.LastSpoken);
        Assert.Equal(ScreenText.Voice.Screenreader, Herhaling.LaatsteSoort);
        // With no recording, nothing stays marked as speaking.
        Assert.False(DialogueGate.IsSpeaking);
    }

    [Fact]
    public void OnlyASkippableRecordingWaitEndsWhenThePlayerGoesOn()
    {
        bool skippableDone = false, plainDone = false;
        Host host = new GameObject("Host").AddComponent<Host>();
        // The two waits run side by side for up to five seconds; only the first, passed true, may
        // be cut short.
        host.StartCoroutine(Then(Herhaling.WachtOpOpname(5f, true), () => skippableDone = true));
        host.StartCoroutine(Then(Herhaling.WachtOpOpname(5f), () => plainDone = true));
        TestWorld.Frames(2);

        // Acts as the player asking to go on.
        DialogueAdvance.PretendRequestedForTesting = true;
        TestWorld.Frames(2);
        Assert.True(skippableDone);
        Assert.False(plainDone);

        // The plain wait ends on its own once five seconds pass; six seconds leave a one-second
        // margin.
        Assert.True(TestWorld.Until(() => plainDone, 6f));
    }

    private static IEnumerator Then(IEnumerator wait, Action done)
    {
        // Unity runs a yielded IEnumerator as a nested coroutine to its end before done is called.
        yield return wait;
        done();
    }
}
