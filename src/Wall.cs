using UnityEngine;

/* A wall with a voice: bumping into this collider plays this clip through
   WallBumpAudio. No text - the recording IS the content. */
public class Wall : MonoBehaviour
{
    /// <summary>
    /// Left empty, the wall stays silent: WallBumpAudio returns without playing.
    /// </summary>
    public AudioClip bumpClip;
}
