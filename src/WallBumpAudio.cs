using UnityEngine;

/* Plays a clip assigned on the Wall component when the controller runs into
   that wall. Attach to the player. */
[RequireComponent(typeof(CharacterController))]
public class WallBumpAudio : MonoBehaviour
{
    public AudioSource audioSource;
    public float bumpCooldown = 0.4f;

    /* Named props, NPCs and Whisps speak their name on the bump. Longer gap
       than the wall sound, and it only holds back the same object, so two
       different things still each speak. */
    public float namedBumpCooldown = 1.2f;

    /// <summary>
    /// Starting far in the past lets the very first bump sound at once.
    /// </summary>
    float lastBumpTime = -999f;
    float lastNamedTime = -999f;
    GameObject lastNamed;

    void OnControllerColliderHit(ControllerColliderHit hit)
    {
        Wall wall = hit.gameObject.GetComponent<Wall>();

        if (wall != null)
        {
            /* Walls are silent until each has a recording of its own. */
            if (wall.bumpClip == null || audioSource == null) return;
            // One cooldown is shared by all walls, so sliding along several walls still plays at
            // most one clip per 0.4 seconds.
            if (Time.time - lastBumpTime < bumpCooldown) return;
            lastBumpTime = Time.time;
            audioSource.PlayOneShot(wall.bumpClip);
            Debug.Log("Wall bump: " + hit.gameObject.name);
            return;
        }

        /* Anything else that carries a name is spoken instead. */
        string naam = NameOf(hit.gameObject);
        if (string.IsNullOrEmpty(naam)) return;

        // Only the same object is held back. Walls return earlier, so a collider with a Wall is
        // never named.
        if (hit.gameObject == lastNamed && Time.time - lastNamedTime < namedBumpCooldown) return;
        /* Do not speak over dialogue or cutscenes. */
        if (GameplayInput.Blocked) return;

        lastNamed = hit.gameObject;
        lastNamedTime = Time.time;
        SapiSpeech.Speak(naam + ".");
        Debug.Log("Bumped into: " + naam);
    }

    /* Display name from a RoomProp, NPC or Whisp, in that order; null when none
       of them carries one. */
    static string NameOf(GameObject go)
    {
        string naam = null;

        /* A prop is named by its profile rather than by its GameObject, whose
           name Unity may have suffixed with an instance number. */
        RoomProp prop = go.GetComponent<RoomProp>();
        // Prop first, then NPC, then Whisp. An empty name on one falls through to the next
        // component.
        if (prop != null && !string.IsNullOrEmpty(prop.displayName)) naam = prop.displayName;

        NPC npc = go.GetComponent<NPC>();
        if (naam == null && npc != null && !string.IsNullOrEmpty(npc.npcName)) naam = npc.npcName;

        Whisp whisp = go.GetComponent<Whisp>();
        if (naam == null && whisp != null && !string.IsNullOrEmpty(whisp.whispName)) naam = whisp.whispName;

        if (naam == null) return null;

        /* The spoken form of the name for this instance. */
        return SpokenName.Of(go.transform, naam);
    }
}
