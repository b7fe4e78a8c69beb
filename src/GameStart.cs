using UnityEngine;

/// <summary>
/// The game's start: builds the standing objects that the main scene held, with the fields the
/// scene set on them, and hands over to the frame loop.
///
/// Nothing else creates these components. The player carries what moves, listens and speaks for
/// the player; everything else sits on one object that survives room loads.
/// </summary>
public static class GameStart
{
    static int Main(string[] args)
    {
        return EngineLoop.Run(args, BuildScene);
    }

    /// <summary>Creates the scene's objects. Their Start runs on the first frame.</summary>
    public static void BuildScene()
    {
        var player = new GameObject("Player");
        player.AddComponent<CharacterController>();
        var cameraPivot = new GameObject("CameraPivot");
        cameraPivot.transform.SetParent(player.transform, false);
        player.AddComponent<PlayerMovement>().cameraPivot = cameraPivot.transform;
        player.AddComponent<PlayerInteractor>();
        var navigationAssist = player.AddComponent<NavigationAssist>();
        navigationAssist.audioSource = player.AddComponent<AudioSource>();
        var footstepAudio = player.AddComponent<FootstepAudio>();
        footstepAudio.audioSource = player.AddComponent<AudioSource>();
        player.AddComponent<WallBumpAudio>().audioSource = player.AddComponent<AudioSource>();

        var game = new GameObject("Game");
        var levelLoader = game.AddComponent<LevelLoader>();
        levelLoader.player = player.transform;
        levelLoader.footstepAudio = footstepAudio;
        levelLoader.navigationAssist = navigationAssist;
        game.AddComponent<BeaconSelector>().levelLoader = levelLoader;
        game.AddComponent<NpcSelector>().levelLoader = levelLoader;
        game.AddComponent<ObjectSelector>().levelLoader = levelLoader;
        game.AddComponent<WhispSelector>().levelLoader = levelLoader;
        game.AddComponent<AccessibleMenu>();
        game.AddComponent<AreaMusic>();
        game.AddComponent<BattleScreen>();
        game.AddComponent<ControllerTest>();
        game.AddComponent<IntroNarration>();
        game.AddComponent<NameEntry>();
        game.AddComponent<PauseMenuController>();
        game.AddComponent<PlayTimeTracker>();
        game.AddComponent<SpeechLifecycle>();
        game.AddComponent<MainMenuController>();
    }
}
