/*
 * Runs the startup update offer end to end and exits with a status code. It expects the main menu
 * at startup, waits up to 30 seconds for a two-option menu whose first option begins 'Yes,
 * download', and chooses that option. It then waits up to 60 seconds for a menu to be open again
 * and requires an 'Exit Game' option in it. Ok counts each expectation, and Finish quits with 0
 * only when none failed.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Controleert de updateaanbieding bij het opstarten. Het hoofdmenu staat er,
/// de aanbieding verschijnt, en de check kiest voor de update. Daarna moet het
/// hoofdmenu er weer staan. Het spel sluit af met 1 als er iets fout ging.
/// </summary>
public class UpdateReturnCheck : MonoBehaviour
{
    /// <summary>
    /// Filled by Ok and reported by Finish.
    /// </summary>
    int passed, failed;

    /// <summary>
    /// Built from DevStart rather than a menu item, so the one scene it is
    /// asked for in makes one.
    /// </summary>
    public static void Begin()
    {
        GameObject go = new GameObject("UpdateReturnCheck");
        // Kept across scene loads so the run survives the scene changes it waits through.
        Object.DontDestroyOnLoad(go);
        go.AddComponent<UpdateReturnCheck>();
    }

    /// <summary>
    /// A pass is logged as a plain line; a failure is logged as an error, with extra in brackets
    /// when it is not empty.
    /// </summary>
    void Ok(string what, bool isTrue, string extra = "")
    {
        if (isTrue)
        {
            passed++;
            Debug.Log($"  OK    {what}");
            return;
        }
        failed++;
        Debug.LogError($"  FAIL  {what}{(extra.Length > 0 ? $"  ({extra})" : "")}");
    }

    void Start() => StartCoroutine(Run());

    IEnumerator Run()
    {
        Debug.Log("=============================");
        Debug.Log("UPDATE RETURN CHECK");
        // DevStart and the players are up by now, which is all the title
        // screen needs.
        yield return null;

        Ok("het hoofdmenu staat er bij het opstarten", AccessibleMenu.IsOpen);

        // The offer arrives once the background check has read the server's
        // version file. Wait for it for up to 30 seconds, then decide.
        string offer = null;
        float waited = 0f;
        // Time.deltaTime is summed per frame, so the limit follows scaled game time.
        while (waited < 30f)
        {
            if (AccessibleMenu.IsOpen && AccessibleMenu.OpenOptions != null
                && AccessibleMenu.OpenOptions.Count == 2
                && AccessibleMenu.OpenOptions[0].StartsWith("Yes, download"))
            {
                offer = AccessibleMenu.OpenOptions[0];
                break;
            }
            waited += Time.deltaTime;
            yield return null;
        }
        Ok("er wordt een update aangeboden", offer != null, $"{waited:N1} seconden gewacht");
        // Without an offer the later checks mean nothing, so the run ends with that single failure
        // counted.
        if (offer == null) { Finish(); yield break; }

        // Take the offer, and see what the menu does with it.
        // AccessibleMenu.Choose runs the same callback that the controller
        // runs, so this tests the real path.
        Debug.Log($"-> answering: {offer}");
        AccessibleMenu.Choose(offer);

        waited = 0f;
        // The loop ends at the first frame any menu is open, or after 60 seconds.
        while (waited < 60f && !AccessibleMenu.IsOpen)
        {
            waited += Time.deltaTime;
            yield return null;
        }
        Ok("er staat na afloop weer een menu op het scherm", AccessibleMenu.IsOpen, $"{waited:N1} seconden gewacht");

        // An option equal to 'Exit Game' is what identifies the menu as the main menu.
        bool exitGameBack = false;
        if (AccessibleMenu.IsOpen && AccessibleMenu.OpenOptions != null)
            foreach (string option in AccessibleMenu.OpenOptions)
                if (option == "Exit Game") exitGameBack = true;
        Ok("en het is het hoofdmenu", exitGameBack,
            AccessibleMenu.OpenOptions == null ? "geen menu" : string.Join(", ", new List<string>(AccessibleMenu.OpenOptions).ToArray()));

        Finish();
    }

    void Finish()
    {
        Debug.Log("=============================");
        Debug.Log($"UPDATE RETURN CHECK passed: {passed}   failed: {failed}");
        // Exit code 0 only when failed is zero.
        Application.Quit(failed == 0 ? 0 : 1);
    }
}
