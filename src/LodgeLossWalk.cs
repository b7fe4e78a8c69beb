/*
 * Runs a scripted check that a player with only a level 5 Sproutle loses the mess fight and is
 * then carried to the remembered rest point. Begin creates a host object whose Start launches Run.
 * Run seeds the session, loads the mess room, answers each open menu through Antwoord and records
 * every check with Meld. While the component is enabled, Meelezen reads every log message to count
 * fight starts and refusals, and those counts are checked at the end. The process quits with exit
 * code 1 when any check failed, 0 otherwise.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Een speler die het gevecht met Berrick zeker verliest, met alleen Sproutle op level 5,
/// moet na de blackout naar zijn rustpunt worden gebracht.
/// </summary>
public class LodgeLossWalk : MonoBehaviour {
	const string Mess = "harmony_lodge_mess";
	const string Rust = "hedzar_hospital";

	/// <summary>
	/// goed and fout are Meld's pass and fail totals. begonnen and geweigerd are counts gathered
	/// from the log by Meelezen.
	/// </summary>
	int goed, fout, begonnen, geweigerd;

	public static void Begin() { new GameObject("LodgeLossWalk").AddComponent<LodgeLossWalk>(); }
	void Start() { StartCoroutine(Run()); }

	static void Zeg(string r) { Debug.Log(r); }
	static void Detail(string r) { Debug.Log("    " + r); }
	void Meld(string wat, bool waar, string extra = "") {
		if (waar) { goed++; Debug.Log("   OK    " + wat); }
		else      { fout++; Debug.LogError("   FOUT  " + wat + (extra.Length > 0 ? "  (" + extra + ")" : "")); }
	}
	void Hoofdstuk(string t) {
		Debug.Log(""); Debug.Log("=================================================================");
		Debug.Log(t.ToUpperInvariant());
		Debug.Log("=================================================================");
	}
	/// <summary>
	/// Subscribing here and unsubscribing in OnDisable ties the log counting to this component's
	/// lifetime.
	/// </summary>
	void OnEnable() { Application.logMessageReceived += Meelezen; }
	void OnDisable() { Application.logMessageReceived -= Meelezen; }
	void Meelezen(string regel, string stack, LogType soort) {
		if (regel.Contains("has stopped the player")) begonnen++;
		// Both the English refusal and its Taal translation are matched. The translation is
		// trimmed of its trailing period, so a line with other punctuation after the text still
		// counts.
		if (regel.Contains("None of your Whisps are in any state") ||
			regel.Contains(Taal.Tekst("None of your Whisps are in any state to fight.").TrimEnd('.'))) geweigerd++;
	}
	/// <summary>
	/// The CharacterController is switched off around the move because an enabled controller can
	/// override a direct position change. With no loader or player this does nothing.
	/// </summary>
	void Zet(Vector3 waar) {
		Transform ik = LevelLoader.Instance != null ? LevelLoader.Instance.player : null;
		if (ik == null) return;
		CharacterController cc = ik.GetComponent<CharacterController>();
		if (cc) cc.enabled = false;
		ik.position = waar;
		if (cc) cc.enabled = true;
	}

	static string Waar { get { return LevelLoader.Instance != null ? LevelLoader.Instance.CurrentRoomId : "(nergens)"; } }
	static string Ploeg() {
		List<string> lijst = new List<string>();
		foreach (WhispInstance w in PlayerParty.Members) lijst.Add(w.DisplayName + " " + w.currentHp + "/" + w.MaxHp);
		return lijst.Count > 0 ? string.Join(", ", lijst.ToArray()) : "leeg";
	}
	/// <summary>
	/// True only when every member is at full health and the party is not empty, so an empty party
	/// never counts as healed.
	/// </summary>
	static bool AllesHeel() {
		foreach (WhispInstance w in PlayerParty.Members) if (w.currentHp < w.MaxHp) return false;
		return PlayerParty.Members.Count > 0;
	}

	/// Kiest eerst "No, carry on", dan "Fight", anders de eerste keus met kracht die niet
	/// zegt dat de Whisp flauw is, dan de eerste die niet flauw is, en anders de eerste.
	static void Antwoord() {
		List<string> options = new List<string>(AccessibleMenu.OpenOptions);
		if (options.Count == 0) return;

		string kies = null;
		if (options.Contains(Taal.Tekst("No, carry on"))) kies = Taal.Tekst("No, carry on");
		else if (options.Contains(Taal.Tekst("Fight"))) kies = Taal.Tekst("Fight");
		if (kies == null) {
			foreach (string o in options) {
				if (o != null && !WhispDescriber.SaysFainted(o) && WhispDescriber.PowerIn(o) > 0) { kies = o; break; }
			}
		}
		if (kies == null) {
			foreach (string o in options) {
				if (o != null && !WhispDescriber.SaysFainted(o)) { kies = o; break; }
			}
		}
		if (kies == null) kies = options[0];
		AccessibleMenu.Choose(kies);
	}

	IEnumerator Run() {
		yield return null;

		Hoofdstuk("Een speler die dit gevecht zeker verliest");
		DevStart.SeedPlayer();
		GameSession.ActiveSlot = -1;
		GameSession.IsActive = true;

		// Rustpunt eerst melden: deze test gaat ervan uit dat het werkt.
		RestPoint.Remember(Rust, "the Hedzar Village hospital", new Vector3(0f, 1f, 0f), 0f);
		Zeg("rustpunt: " + RestPoint.DisplayName + "  (bekend: " + RestPoint.Known + ")");

		// Alleen Sproutle, op level 5.
		PlayerParty.RestoreAll(WhispInstance.Create("Sproutle", 5));
		Zeg("ploeg: " + Ploeg());
		// Credits are read before the fight so the final check can compare them with the loss
		// penalty.
		int geld = PlayerWallet.Credits;
		Zeg("credits: " + geld);

		GameFlags.Set("lodge_patrols_seen_3");
		// These mess progress flags are cleared so earlier progress in the mess does not carry
		// over into this run.
		foreach (string vlag in new string[] { "lodge_room_mess_done", "lodge_patrol_mess", "lodge_patrol_mess_done" }) {
			GameFlags.Clear(vlag);
		}

		Hoofdstuk("Naar Berrick toe");
		Meld("de mess laadt", LevelLoader.Instance.LoadRoom(Mess, "from_atrium"));
		// Eight frames let the room finish loading before its display name is read.
		for (int i = 0; i < 8; i++) yield return null;
		Zeg("aangekomen: " + LevelLoader.Instance.CurrentRoomDisplayName);

		// Vlak bij hem neerzetten.
		Zet(new Vector3(3f, 1f, -2f));
		Zeg("-> naar Berrick gelopen, op ongeveer anderhalve meter");

		Hoofdstuk("Het gevecht, en het verlies");
		float gewacht = 0f;
		bool gevochten = false;
		// The loop ends once a battle has been seen and is over, or after 900 s of frame time.
		// gevochten stays false if no battle ever started.
		while (gewacht < 900f) {
			gewacht += Time.deltaTime;
			if (AccessibleMenu.IsOpen) Antwoord();
			if (BattleScreen.InBattle) gevochten = true;
			if (gevochten && !BattleScreen.InBattle) break;
			yield return null;
		}
		Meld("Berrick begint uit zichzelf en het gevecht wordt gespeeld", gevochten);
		Meld("en de ploeg ligt erbij", !PlayerParty.HasHealthyMember, Ploeg());
		Meld("en de blackout is aangevraagd", Blackout.Pending);
		Detail("na " + gewacht.ToString("0.0") + " s: " + Ploeg());

		Hoofdstuk("En dan de vraag van de tester: wordt hij opgehaald?");
		float t = 0f;
		int vrijeBeeldjes = 0;
		bool verplaatst = false;
		float volgende = 0f;
		// Runs for up to 60 s with a status line about every 5 s. volgende starts at 0, so the
		// first line prints on the first frame. It stops early only when the player has left the
		// mess, no blackout is pending, input is free and the whole party is at full health.
		while (t < 60f) {
			t += Time.deltaTime;
			if (AccessibleMenu.IsOpen) Antwoord();
			if (!GameplayInput.Blocked) vrijeBeeldjes++;
			if (Waar != Mess) verplaatst = true;
			if (t >= volgende) {
				volgende = t + 5f;
				Detail(t.ToString("00") + " s   kamer " + Waar + "   blocked " + GameplayInput.Blocked
					+ "   pending " + Blackout.Pending + "   aanlopen " + begonnen + "   ploeg " + Ploeg());
			}
			if (verplaatst && !Blackout.Pending && !GameplayInput.Blocked && AllesHeel()) break;
			yield return null;
		}

		Hoofdstuk("De uitslag");
		Meld("hij wordt naar zijn rustpunt gebracht", verplaatst, "hij staat nog in " + Waar);
		Meld("  en dat is het ziekenhuis", Waar == Rust, Waar);
		Meld("de blackout staat niet meer te wachten", !Blackout.Pending);
		Meld("zijn ploeg is weer heel", AllesHeel(), Ploeg());
		// The expected loss is half the credits rounded down: 7 credits become 7 - 3 = 4, and 10
		// become 5.
		Meld("en het heeft hem de helft van zijn credits gekost", PlayerWallet.Credits == geld - Mathf.FloorToInt(geld * 0.5f), geld + " werd " + PlayerWallet.Credits);
		// Exactly one start message is expected, so a fight that triggers again after the trip
		// home fails this check.
		Meld("Berrick begon precies een keer", begonnen == 1, begonnen.ToString());
		Meld("en hij heeft nooit hoeven zeggen dat je ploeg niet kan vechten", geweigerd == 0, geweigerd + " keer");
		Detail("vrije beeldjes tijdens het ophalen: " + vrijeBeeldjes + " in " + t.ToString("0.0") + " s");

		Hoofdstuk("En kan hij daarna ook echt lopen?");
		int vrij = 0, beeldjes = 0;
		float kijk = 0f;
		// Samples input for 3 s. With 180 frames, at least 91 must be unblocked for the check to
		// pass.
		while (kijk < 3f) {
			kijk += Time.deltaTime;
			beeldjes++;
			if (!GameplayInput.Blocked) vrij++;
			yield return null;
		}
		Meld("hij kan weer lopen", vrij > beeldjes / 2, vrij + " van " + beeldjes + " beeldjes vrij in 3 s");
		Detail(vrij + " van " + beeldjes + " beeldjes vrij");

		Zeg("");
		Zeg("LODGE-VERLIES -- goed: " + goed + "   fout: " + fout);
		GameSession.IsActive = false;
		// The exit code is 0 only when no check failed, so a batch run can read the result.
		Application.Quit(fout == 0 ? 0 : 1);
	}
}
