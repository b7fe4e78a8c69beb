/*
 * Run picks one of three scenes from the game state at the moment of interaction: the home flag
 * wins first, then a Whisp that is currently following the player, and otherwise the boy's
 * request. The request does not have to have been heard for the reunion to play. Begin only starts
 * Run when nothing else is playing. Run holds the global cutscene lock for the whole scene and
 * releases it at the end. It shares the static running flag with every other instance, and it
 * tracks its own ownership of that flag in busy so that OnDestroy can release it.
 */
using System.Collections;
using UnityEngine;

/* Trenchmoor: a boy whose Whisp has wandered off onto the causeway. He asks the
   player to bring it back; once it follows the player home, his mother gives
   three Cross Gummies as thanks. */
public class TrenchmoorBoy : MonoBehaviour, IInteractScene
{
    public Transform player;

    const string Boy = "Tibb";
    const string Mother = "Marda";
    const string Gummy = "Cross Gummy";
    /// <summary>
    /// The loop count in Geef: three separate ItemData objects are added, not one stack with a
    /// count of three.
    /// </summary>
    const int GummiesGiven = 3;

    /* One at a time across every instance that carries this script. */
    static bool running;
    /// <summary>
    /// Marks that this instance is the one holding the shared running flag, so that destroying an
    /// idle copy never clears another copy's scene.
    /// </summary>
    bool busy;

    public void Begin()
    {
        // A call made while this copy or any other copy is playing, or during a battle, is dropped
        // rather than queued.
        if (busy || running || BattleScreen.InBattle) return;
        StartCoroutine(Run());
    }

    IEnumerator Run()
    {
        busy = true;
        running = true;
        GameplayInput.CutscenePlaying = true;

        Vector3 waar = transform.position;

        if (GameFlags.IsSet("trench_twigstalk_home"))
        {
            yield return Afterwards(waar);
        }
        else if (MarshCompanion.Following)
        {
            yield return Reunion(waar);
        }
        else
        {
            yield return Asking(waar);
        }

        GameplayInput.CutscenePlaying = false;
        running = false;
        busy = false;
    }

    /* The boy asks for help, then reminds the player. */
    IEnumerator Asking(Vector3 waar)
    {
        // The asked flag is set only after the boy's line finishes, so if the scene is cut off
        // during that line, the full request plays again next time.
        if (!GameFlags.IsSet("trench_tibb_asked"))
        {
            yield return SceneDialogue.Play("trench_tibb_ask",
                "Are you going out there? Please. He went past the bell post and onto the causeway and I went after him as far as the second post and then I could not hear him any more. I am not allowed past the second post. He is not wild, he has never been wild, he sleeps at the foot of my bed. Please would you bring him back.",
                waar, Boy);
            GameFlags.Set("trench_tibb_asked");
            yield return SceneDialogue.Narrate("prof_twigstalk_sugar", "There is dried sugar on his sleeve where something has been sleeping against it.");
        }
        else
        {
            yield return SceneDialogue.Play("trench_tibb_again",
                "You have not found him. That is all right. He is green with a split down the middle of every leaf, and he answers if you whistle two up and one down. I will be here.", waar, Boy);
        }
    }

    /* The Whisp comes home with the player, and the boy's mother thanks them
       with a gift. */
    IEnumerator Reunion(Vector3 waar)
    {
        yield return SceneDialogue.Narrate("prof_twigstalk_reunion", "The boy is off the step before you have stopped walking. Behind you there is a noise you have been listening to for the last half hour, going past you at speed, and then the two of them are on the planks together and neither of them is being quiet about it.");
        // Sound does not wait, so the fixed 1.5 second pause lets the reunion noise play before
        // the boy speaks over it.
        SceneDialogue.Sound("scene_twigstalk_reunion", waar, 1f);
        yield return new WaitForSeconds(1.5f);
        yield return SceneDialogue.Play("trench_tibb_home",
            "You found him. You found him. I am not -- give me a moment. He has been in the water, he never goes in the water. Thank you. Thank you.", waar, Boy);

        SceneDialogue.Sound("scene_door_house", waar, 1f);
        // The same pattern as above: the door sound gets 0.6 seconds on its own before the
        // mother's line.
        yield return new WaitForSeconds(0.6f);
        yield return SceneDialogue.Play("trench_marda_thanks",
            "I heard him from the pans. Come here. No -- come here, I am not going to make a speech at you on my own doorstep. Take these. Three of them, and they are the good batch, the ones from Tuesday. Cross gummies. Break one along the cut and give a quarter to something that is nearly gone and watch what happens.",
            waar, Mother);

        // The gummies arrive after her thanks line, where she says "take these", and before her
        // offer to sell more.
        Geef();

        yield return SceneDialogue.Play("trench_marda_offer",
            "We boil them here, out of the reed root, and it takes a day and most of a sack to get a shelf. If you want more of them you know which door it is -- and I will charge you, because Fenn has a face he makes.", waar, Mother);

        /* The Whisp stops following the player. */
        MarshCompanion.Home();
    }

    /* Once the Whisp is home again. */
    IEnumerator Afterwards(Vector3 waar)
    {
        yield return SceneDialogue.Play("trench_tibb_after",
            "He will not go near the bell post now. I take him as far as the standpipe and he turns round on his own. My mother says he will get over it and my father says he will not, and I think my father has met him.", waar, Boy);
    }

    void Geef()
    {
        // Each item heals 60, which matches the sixty promised in its description.
        for (int i = 0; i < GummiesGiven; i++)
            PlayerInventory.Add(new ItemData
            {
                name = Gummy,
                healAmount = 60,
                category = "Items",
                description = "A dark square of boiled marsh sugar, cut with a cross so it breaks in four. Use it from your bag on a Whisp, in a battle or out of one: it heals sixty."
            });
        Debug.Log("Trenchmoor: " + GummiesGiven + " Cross Gummy given.");
    }

    void OnDestroy()
    {
        // Because running is static, clearing it here also lets other copies start again. It is
        // cleared only when this copy owned it.
        if (busy)
        {
            GameplayInput.CutscenePlaying = false;
            running = false;
        }
    }
}
