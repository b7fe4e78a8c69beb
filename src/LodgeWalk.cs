/*
 * Plays through the whole Harmony Lodge sequence in one coroutine and logs numbered chapters with
 * a pass or fail line per check. Run seeds a strong party, stamps and prerequisite flags, then
 * moves from room to room with Ga. It waits for locked input or dialogue to clear with Rustig, or
 * for story flags with WachtOpVlag, and it interacts with named objects and NPCs through Gebruik
 * and Spreek. Open menus are answered along the way by Antwoord. Some fights are skipped by
 * setting their beaten flags directly, while the lieutenant's fight is played through the menus.
 * The process exits with code 1 if any check failed.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// De Harmony Lodge van het begin tot het einde en weer terug, met het gevecht zelf
/// gewonnen via het menu.
/// </summary>
public class LodgeWalk : MonoBehaviour {
	/// <summary>
	/// stap numbers the chapter headings. goed and fout count passed and failed checks and decide
	/// the exit code.
	/// </summary>
	int stap, goed, fout;

	public static void Begin() { new GameObject("LodgeWalk").AddComponent<LodgeWalk>(); }

	void Start() { StartCoroutine(Run()); }

	void Hoofdstuk(string titel) {
		stap++;
		Debug.Log("");
		Debug.Log("=================================================================");
		Debug.Log(stap + ". " + titel.ToUpperInvariant());
		Debug.Log("=================================================================");
	}
	static void Zeg(string regel) { Debug.Log(regel); }
	void Meld(string wat, bool waar) {
		if (waar) { goed++; Debug.Log("   OK    " + wat); }
		else      { fout++; Debug.LogError("   FOUT  " + wat); }
	}
	static string Waar { get { return LevelLoader.Instance != null ? LevelLoader.Instance.CurrentRoomId : "(nergens)"; } }

	/// <summary>
	/// Teleports the player to start with the controller disabled, so the position sticks. It then
	/// moves along richting at 4 units per second, but only while input is free and the controller
	/// is enabled. The walk stops when the current room becomes doelKamer or maxSeconden pass; with
	/// a cap of 6 s it covers at most 24 units. Six trailing frames let a room change settle.
	/// Without a player controller it logs a message and ends at once.
	/// </summary>
	IEnumerator RechtdoorNaar(Vector3 start, Vector3 richting, string doelKamer, float maxSeconden) {
		Transform speler = LevelLoader.Instance == null ? null : LevelLoader.Instance.player;
		CharacterController cc = speler == null ? null : speler.GetComponent<CharacterController>();
		if (cc == null) { Zeg("!! er is geen speler om mee te lopen."); yield break; }
		cc.enabled = false; speler.position = start; cc.enabled = true;
		yield return null;

		float tijd = 0f;
		while (tijd < maxSeconden && Waar != doelKamer) {
			if (!GameplayInput.Blocked && cc.enabled) cc.Move(richting * 4f * Time.deltaTime);
			tijd += Time.deltaTime;
			yield return null;
		}
		for (int i = 0; i < 6; i++) yield return null;
	}

	/// <summary>
	/// Heals the party before every room load so each fight starts fresh. A failed load is only
	/// logged; the run continues and the later checks on Waar report it.
	/// </summary>
	IEnumerator Ga(string kamer, string spawn) {
		PlayerParty.HealAll();
		if (!LevelLoader.Instance.LoadRoom(kamer, spawn)) Zeg("!! kon " + kamer + " niet laden.");
		for (int i = 0; i < 6; i++) yield return null;
	}

	/// <summary>
	/// Waits while input is blocked or dialogue is playing, answering menus so that scenes which
	/// ask questions can finish. After 240 s it logs a message and gives up rather than hanging the
	/// run.
	/// </summary>
	IEnumerator Rustig() {
		float gewacht = 0f;
		while ((GameplayInput.Blocked || DialogueGate.IsSpeaking) && gewacht < 240f) {
			gewacht += Time.deltaTime;
			if (AccessibleMenu.IsOpen) Antwoord();
			yield return null;
		}
		if (gewacht >= 240f) Zeg("!! de wereld blijft op slot staan.");
		for (int i = 0; i < 6; i++) yield return null;
	}

	/// <summary>
	/// After the given seconds it logs that the flag is still off and stops waiting. It always ends
	/// with Rustig so the scene that sets the flag can finish.
	/// </summary>
	IEnumerator WachtOpVlag(string vlag, float seconden) {
		float gewacht = 0f;
		while (!GameFlags.IsSet(vlag) && gewacht < seconden) {
			gewacht += Time.deltaTime;
			if (AccessibleMenu.IsOpen) Antwoord();
			yield return null;
		}
		if (!GameFlags.IsSet(vlag)) Zeg("!! na " + seconden + " seconden staat " + vlag + " nog steeds niet aan.");
		yield return Rustig();
	}

	/// Kiest "No, carry on" of "Fight" als die er staan, anders de sterkste aanval met
	/// PP over, anders de eerste keus die niet flauw is en nog PP heeft.
	static void Antwoord() {
		// When powers tie, the first option is kept, because only a strictly higher power replaces
		// it. If every option is fainted or out of PP, the first option is chosen anyway.
		List<string> options = new List<string>(AccessibleMenu.OpenOptions);
		if (options.Contains(Taal.Tekst("No, carry on"))) { AccessibleMenu.Choose(Taal.Tekst("No, carry on")); return; }
		if (options.Count == 0) return;
		if (options.Contains(Taal.Tekst("Fight"))) { AccessibleMenu.Choose(Taal.Tekst("Fight")); return; }

		string pak = null;
		int kracht = -1;
		foreach (string o in options) {
			if (o == null || WhispDescriber.PowerIn(o) <= 0 || WhispDescriber.SaysNoPpLeft(o)) continue;
			int k = WhispDescriber.PowerIn(o);
			if (k > kracht) { kracht = k; pak = o; }
		}
		if (pak != null) { AccessibleMenu.Choose(pak); return; }

		foreach (string o in options) {
			if (o != null && !WhispDescriber.SaysFainted(o) && !WhispDescriber.SaysNoPpLeft(o)) {
				AccessibleMenu.Choose(o);
				return;
			}
		}
		AccessibleMenu.Choose(options[0]);
	}

	static Transform Ding(string naam) {
		return LevelLoader.Instance != null ? LevelLoader.Instance.ResolveNamedTarget(naam) : null;
	}
	/// <summary>
	/// Returns false when the name resolves to nothing or the object has no IInteractable, which
	/// lets callers report a missing object.
	/// </summary>
	static bool Gebruik(string naam) {
		Transform d = Ding(naam);
		IInteractable i = d != null ? d.GetComponent<IInteractable>() : null;
		if (i == null) return false;
		i.Interact();
		return true;
	}

	/// <summary>
	/// Only the first NPC whose name matches exactly is spoken to. Null entries in the list are
	/// skipped.
	/// </summary>
	static bool Spreek(string naam) {
		foreach (Transform t in LevelLoader.Instance.CurrentNpcs) {
			if (t == null) continue;
			NPC npc = t.GetComponent<NPC>();
			if (npc != null && npc.npcName == naam) { npc.Interact(); return true; }
		}
		return false;
	}
	static bool ErIsIemand(string naam) {
		foreach (Transform t in LevelLoader.Instance.CurrentNpcs) {
			if (t == null) continue;
			NPC npc = t.GetComponent<NPC>();
			if (npc != null && npc.npcName == naam) return true;
		}
		return false;
	}

	IEnumerator Run() {
		yield return null;

		Hoofdstuk("Waar dit begint");
		DevStart.SeedPlayer();
		GameSession.ActiveSlot = -1;
		GameSession.IsActive = true;

		// Elk stempel dat op de route hangt, ook de test-stempels op 6, 7 en 8, want daar
		// hangt de bevelniveaubegrenzing aan.
		foreach (string vlag in new string[] {
			"chose_starter", "polino_caverns_done", "visited_polino_hospital",
			"cairnfell_master_beaten", "rival_cairnfell_done"
		}) { GameFlags.Set(vlag); }
		foreach (string stempel in new string[] {
			"Gem Stamp", "Twig Stamp", "Tide Stamp", "Pond Stamp", "Rime Stamp",
			"Test Stamp Six", "Test Stamp Seven", "Test Stamp Eight"
		}) { PlayerWallet.AwardStamp(stempel); }

		// Every current member is raised to level 80 and fully restored before the first room.
		foreach (WhispInstance w in PlayerParty.Members) { w.level = 80; w.RestoreFully(); }
		// The printed cap is read from Obedience.LevelCap after all eight stamps have been
		// awarded.
		Zeg("stempels: " + PlayerWallet.Stamps.Count + ", dus bevelen tot level " + Obedience.LevelCap);
		Zeg("ploeg op gemiddeld level " + AreaDifficulty.PartyLevel().ToString("0"));

		// 1. De ontvoering: in Cairnfell zelf, daarna in de tweede grot de spleet.
		Hoofdstuk("De ontvoering, op straat in Cairnfell");
		// This is checked before Cairnfell loads, so a run that starts with the rival already
		// taken fails here.
		Meld("de rivaal is nog niet meegenomen", !GameFlags.IsSet("rival_taken"));
		yield return Ga("cairnfell", "from_hall");
		yield return WachtOpVlag("rival_taken", 300f);
		Meld("de ontvoering speelt en neemt hem mee", GameFlags.IsSet("rival_taken"));

		Hoofdstuk("De spleet in de tweede grot");
		yield return Ga("polino_caverns_2", "from_first");
		yield return Rustig();
		Meld("de spleet staat er nu de rivaal weg is", Ding("The Seam") != null);
		yield return Ga("harmony_lodge_entrance", "from_caverns");
		yield return Rustig();
		Meld("de gang naar binnen laadt", Waar == "harmony_lodge_entrance");
		Meld("en de twee wachters staan er", ErIsIemand("Harmony Doorkeeper Vensk"));

		// 2. Voorbij de gesloten deur. De wachters halen we zelf weg.
		Hoofdstuk("Voorbij de deur, en wat het gebouw dan loot");
		// Both guard fights are skipped by setting their beaten flags before the walk to the inner
		// door.
		GameFlags.Set("lodge_guard_one_beaten");
		GameFlags.Set("lodge_guard_two_beaten");
		// In de gang op x=19 neerzetten en dan rechtdoor naar het atrium lopen.
		yield return RechtdoorNaar(new Vector3(19f, 1f, 0f), Vector3.right, "harmony_lodge_atrium", 6f);
		Meld("van drie meter voor de binnendeur loop je rechtdoor het atrium in (nu in " + Waar + ")", Waar == "harmony_lodge_atrium");
		// The atrium is loaded again from its entrance spawn whatever the walk's result, so the
		// following steps start from a known place.
		yield return Ga("harmony_lodge_atrium", "from_entrance");
		yield return Rustig();
		Meld("het atrium laadt", Waar == "harmony_lodge_atrium");
		Meld("de wenteltrap staat in het midden", Ding("The Spiral Stair") != null);

		// The machine rooms, keycard holder and guard count come from HarmonyLodge and are logged,
		// so a failure can be matched to the layout that was in play.
		List<string> machines = HarmonyLodge.MachineRooms();
		Zeg("geloot: machines in " + string.Join(", ", machines.ToArray()));
		Zeg("        keycard bij " + HarmonyLodge.KeycardHolder());
		Zeg("        " + HarmonyLodge.CellGuardCount() + " cipiers beneden");
		Meld("er zijn vier machines geloot", machines.Count == 4);
		Meld("en er is iemand met de keycard", HarmonyLodge.KeycardHolder() != "");

		// 3. De keycard pakken terwijl de wenteltrap dicht zit.
		Hoofdstuk("De trap naar beneden zit dicht");
		Meld("er is nog geen keycard in de tas", !PlayerInventory.Has("Harmony Keycard"));
		string drager = HarmonyLodge.KeycardHolder();
		// The holder value is used as a room suffix, so a value of "gallery" would load
		// harmony_lodge_gallery.
		yield return Ga("harmony_lodge_" + drager, "from_atrium");
		yield return Rustig();
		Zeg("staat in " + Waar + ", waar de drager staat");
		// The holder's fight is skipped by setting that room's beaten flag. Ten frames then give
		// the drop time to appear before the inventory check.
		GameFlags.Set(HarmonyLodge.RoomBeatenFlag(drager));
		for (int i = 0; i < 10; i++) yield return null;
		yield return Rustig();
		Meld("de keycard valt in de kamer waar hij verslagen wordt", PlayerInventory.Has("Harmony Keycard"));
		Meld("en de trap naar beneden gaat daarmee open", GameFlags.IsSet("lodge_keycard_taken"));

		// 4. Beneden: het rooster naar de rivaal.
		Hoofdstuk("Het cellenblok");
		yield return Ga("harmony_lodge_cells", "from_stair_up");
		yield return Rustig();
		Meld("het cellenblok laadt", Waar == "harmony_lodge_cells");
		int op = 0;
		foreach (Transform t in LevelLoader.Instance.CurrentNpcs) {
			if (t == null) continue;
			NPC npc = t.GetComponent<NPC>();
			// Cell guards are counted by NPC names that start with "Harmony Turnkey", then
			// compared with the drawn count.
			if (npc != null && npc.npcName != null && npc.npcName.StartsWith("Harmony Turnkey")) op++;
		}
		Zeg("cipiers op de vloer: " + op + " (geloot: " + HarmonyLodge.CellGuardCount() + ")");
		Meld("er staan er evenveel als er geloot zijn", op == HarmonyLodge.CellGuardCount());
		Meld("de rivaal zit aan het eind", ErIsIemand("Your Rival"));
		Spreek("Your Rival");
		yield return Rustig();
		Meld("en hij vertelt wat deze plek is", GameFlags.IsSet("lodge_rival_found"));

		// 5. De vier machines, in de kamer waar ze geloot zijn (en op de gallerij zelf).
		Hoofdstuk("Vier machines zoeken");
		foreach (string kamer in machines) {
			// The gallery is entered from the landing spawn and every other machine room from the
			// atrium.
			yield return Ga("harmony_lodge_" + kamer, kamer == "gallery" ? "from_landing" : "from_atrium");
			yield return Rustig();
			bool gevonden = Gebruik("The Machine");
			yield return Rustig();
			Zeg("  " + kamer + ": " + (gevonden ? "machine aangeraakt" : "!! GEEN MACHINE"));
		}
		Meld("alle vier gevonden", HarmonyLodge.MachinesFound() == 4);

		// 6. Het magazijn, en wat de professor ervan zegt.
		Hoofdstuk("Het magazijn, en wat de professor ervan zegt");
		yield return Ga("harmony_lodge_store", "from_atrium");
		yield return Rustig();
		Gebruik("The Grey Case");
		yield return Rustig();
		Meld("de kist is gevonden", GameFlags.IsSet("lodge_store_found"));
		yield return Ga("harmony_lodge_atrium", "from_store");
		// The briefing flag is awaited after returning to the atrium, for up to 60 s.
		yield return WachtOpVlag("lodge_briefed", 60f);
		Meld("de professor vat samen wat hier staat", GameFlags.IsSet("lodge_briefed"));
		yield return Ga("harmony_lodge_store", "from_atrium");
		yield return Rustig();
		Gebruik("Manual Shelf");
		yield return WachtOpVlag("lodge_manual_read", 60f);
		Meld("en dan ligt de handleiding er ineens wel", GameFlags.IsSet("lodge_manual_read"));

		// 7. Vier ladingen, met een volle ploeg op level 80 voor de luitenant.
		Hoofdstuk("Vier ladingen plaatsen");
		PlayerParty.RestoreAll(
			WhispInstance.Create("Torrentmaw", 80), WhispInstance.Create("Reefcrown", 80),
			WhispInstance.Create("Torrentmaw", 80), WhispInstance.Create("Reefcrown", 80),
			WhispInstance.Create("Torrentmaw", 80), WhispInstance.Create("Reefcrown", 80));
		Zeg("ploeg voor de luitenant: " + PlayerParty.Members.Count + " op level " + PlayerParty.Members[0].level);
		// Makes one trip per machine room: it uses the case in the store, then the machine in that
		// room, and logs the running charge count after each trip.
		foreach (string kamer in machines) {
			yield return Ga("harmony_lodge_store", "from_atrium");
			yield return Rustig();
			Gebruik("The Grey Case");
			yield return Rustig();
			yield return Ga("harmony_lodge_" + kamer, kamer == "gallery" ? "from_landing" : "from_atrium");
			yield return Rustig();
			Gebruik("The Machine");
			yield return Rustig();
			Zeg("  " + kamer + ": " + HarmonyLodge.ChargesSet() + " van 4 geplaatst");
		}
		Meld("alle vier de ladingen staan", HarmonyLodge.ChargesSet() == 4);
		yield return Ga("harmony_lodge_atrium", "from_store");
		yield return WachtOpVlag("lodge_charges_blown", 90f);
		Meld("en beneden gaan ze af", GameFlags.IsSet("lodge_charges_blown"));

		// 8. De luitenant komt naar beneden. Hier wachten we alleen op de vlag en
		// beantwoorden we de vragen, zodat zijn scene zijn eigen werk kan doen.
		Hoofdstuk("De luitenant komt naar beneden");
		// The 1800 s cap is the longest wait in the run. When it runs out, the checks below report
		// the missing flags.
		float gewacht = 0f;
		while (!GameFlags.IsSet("lodge_selfdestruct") && gewacht < 1800f) {
			gewacht += Time.deltaTime;
			if (AccessibleMenu.IsOpen) Antwoord();
			yield return null;
		}
		Meld("hij is verslagen", GameFlags.IsSet("lodge_lieutenant_beaten"));
		Meld("en hij zet het gebouw op zelfvernietiging", GameFlags.IsSet("lodge_selfdestruct"));
		yield return Rustig();

		// 9. Terug naar beneden, de rivaal ophalen.
		Hoofdstuk("Eruit, met hem erbij");
		yield return Ga("harmony_lodge_cells", "from_stair_up");
		yield return Rustig();
		Spreek("Your Rival");
		gewacht = 0f;
		// This wait answers no menus and only counts time, for up to 180 s. Rustig afterwards
		// handles any remaining locked input or dialogue.
		while (!GameFlags.IsSet("harmony_defeated") && gewacht < 180f) { gewacht += Time.deltaTime; yield return null; }
		yield return Rustig();
		Meld("ze komen eruit", GameFlags.IsSet("lodge_escaped"));
		Meld("de berg valt achter ze in", GameFlags.IsSet("harmony_defeated"));
		Zeg("staat na afloop in: " + Waar);
		Meld("en de speler staat ergens waar hij kan lopen", Waar == "polino_hills");
		Meld("en kan bewegen", !GameplayInput.Blocked);

		// 10. De weg naar de grot zit dicht.
		Hoofdstuk("En de grot is er niet meer");
		yield return Ga("polino_village", "default");
		yield return Rustig();
		bool dicht = false;
		// The check passes when any door that leads to polino_caverns_1 is blocked by the
		// harmony_defeated flag.
		foreach (Door d in Object.FindObjectsOfType<Door>()) {
			if (d.targetMap == "polino_caverns_1" && d.blockedIfFlag == "harmony_defeated") dicht = true;
		}
		Meld("de weg naar beneden vanuit Polino Village zit dicht", dicht);

		Debug.Log("");
		Debug.Log("=================================================================");
		Debug.Log("LODGE WALK  goed: " + goed + "   fout: " + fout);
		Debug.Log("=================================================================");
		GameSession.IsActive = false;
		// The exit code is 0 only when fout stayed at zero.
		Application.Quit(fout == 0 ? 0 : 1);
	}
}
