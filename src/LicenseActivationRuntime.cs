using System;
using System.Collections;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Checks an entered key on the licence server and, when the server says yes, records it
/// on this computer.
///
/// Outbound only: one HTTPS POST when the player has typed a key, and one answer reported
/// back to the caller.
/// </summary>
public static class LicenseActivation
{
    const string Endpoint = "https://www.pulsebound-games.example/api/pulsebound_license.php";
    const int TimeoutSeconds = 15;

    public struct Result
    {
        public bool Unlocked;
        /// <summary>What the player is told. Always this game's language, never the
        /// server's words.</summary>
        public string Spoken;
        /// <summary>True when a later attempt may succeed and the screen should stay
        /// open. False when the answer is final.</summary>
        public bool WorthRetrying;
    }

    /// <summary>Activate a typed key. One call, one answer, reported on the main thread.</summary>
    public static void Activate(string typedKey, Action<Result> done)
    {
        // With no callback, nothing is sent at all.
        if (done == null) return;
        string key = (typedKey ?? "").Trim();
        // A key of only spaces counts as empty, and no request is made.
        if (key.Length == 0)
        {
            done(new Result { Unlocked = false, WorthRetrying = true,
                Spoken = Taal.Tekst("Nothing was typed, so there was nothing to check.") });
            return;
        }

        string body = JsonUtility.ToJson(new Request
        {
            action = "activate",
            license_key = key,
            machine_id = MachineId(),
        });

        GameObject go = new GameObject("LicenseActivation");
        LicenseActivationRunner runner = go.AddComponent<LicenseActivationRunner>();
        // The runner object is destroyed before done runs. A done that activates again gets a
        // fresh runner.
        runner.Post(Endpoint, body, TimeoutSeconds, (reached, error, answer) =>
        {
            UnityEngine.Object.Destroy(go);
            done(Interpret(key, reached, error, answer));
        });
    }

    static Result Interpret(string key, bool reached, string error, string answer)
    {
        // Every failure sets WorthRetrying true. Only an unlock makes it false.
        if (!reached)
        {
            Debug.LogWarning("Licence activation could not reach the server: " + error);
            // Offline and unreachable is not the same as a key the server refused.
            return new Result { Unlocked = false, WorthRetrying = true,
                Spoken = Taal.Tekst("I could not reach the license server. Your key is probably fine. Check your internet connection and try again; the game does not need to be restarted.") };
        }

        Response r = null;
        // A throw and a null result end in the same retryable answer.
        try { r = JsonUtility.FromJson<Response>(answer); }
        catch (Exception e) { Debug.LogWarning("Licence server sent something unreadable: " + e.Message); }

        if (r == null)
            return new Result { Unlocked = false, WorthRetrying = true,
                Spoken = Taal.Tekst("The license server answered with something I could not read. Please try again in a minute.") };

        // A refused key is still retryable, since it may be a typo.
        if (!r.valid)
            return new Result { Unlocked = false, WorthRetrying = true,
                Spoken = Taal.Tekst("That key was not recognised. Keys look like P B, then four groups of four, and they never contain the letters I or O or the digits zero or one. Check it against your email and try again.") };

        // The server said yes, but nothing is unlocked unless the key reached disk.
        if (!License.Store(key, r.email))
            return new Result { Unlocked = false, WorthRetrying = true,
                Spoken = Taal.Tekst("Your key is valid, but I could not save it on this computer, so it would be forgotten when you close the game. Check that Pulsebound is allowed to write to your documents, and try again.") };

        Debug.Log("Licence activated. Machines on this key: " + r.machines + ".");
        return new Result { Unlocked = true, WorthRetrying = false,
            Spoken = Taal.Tekst("Thank you. Pulsebound is unlocked on this computer, and the whole story is open. You will not need to be online again: the game keeps this to itself from now on.") };
    }

    /// <summary>
    /// A stable, opaque string for this computer, with a fallback built from the system
    /// description when the device has no identifier.
    /// </summary>
    static string MachineId()
    {
        string id = SystemInfo.deviceUniqueIdentifier;
        // "n/a" is what Unity reports when the device has no identifier. Machines with the same
        // name, OS and processor produce the same fallback.
        if (string.IsNullOrEmpty(id) || id == "n/a")
            id = SystemInfo.deviceName + "|" + SystemInfo.operatingSystem + "|" + SystemInfo.processorType;
        return id;
    }

    [Serializable] class Request { public string action; public string license_key; public string machine_id; }
    [Serializable] class Response { public bool valid; public string email; public string issued; public int machines; }
}

/// <summary>One POST, a timeout, and nothing else. No login loop; no retry.</summary>
public class LicenseActivationRunner : MonoBehaviour
{
    public void Post(string url, string json, int timeoutSeconds,
                     Action<bool, string, string> done)
    {
        StartCoroutine(Send(url, json, timeoutSeconds, done));
    }

    IEnumerator Send(string url, string json, int timeoutSeconds,
                     Action<bool, string, string> done)
    {
        using (UnityWebRequest req = new UnityWebRequest(url, UnityWebRequest.kHttpVerbPOST))
        {
            req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(json));
            req.downloadHandler = new DownloadHandlerBuffer();
            req.SetRequestHeader("Content-Type", "application/json");
            // In seconds. On timeout req.result is not Success, so it is reported as unreachable.
            req.timeout = timeoutSeconds;
            yield return req.SendWebRequest();

            // An HTTP error status also fails this test, so a server answering with an error code
            // is treated as unreachable, not as a refusal.
            bool reached = req.result == UnityWebRequest.Result.Success;
            // The body is only read on success. Otherwise done gets an empty string.
            if (done != null) done(reached, req.error, reached ? req.downloadHandler.text : "");
        }
    }
}
