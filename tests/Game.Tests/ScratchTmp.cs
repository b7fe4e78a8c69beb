using UnityEngine;
using Xunit;
using Xunit.Abstractions;
public class ScratchTmp
{
    readonly ITestOutputHelper o; public ScratchTmp(ITestOutputHelper o) { this.o = o; }
    [Fact]
    public void Lab()
    {
        TestWorld.Fresh();
        GameObject p = new GameObject("Player"); var cc = p.AddComponent<CharacterController>();
        var pivot = new GameObject("pivot"); pivot.transform.SetParent(p.transform, false);
        p.AddComponent<PlayerMovement>().cameraPivot = pivot.transform;
        var nav = p.AddComponent<NavigationAssist>(); nav.audioSource = p.AddComponent<AudioSource>();
        var l = new GameObject("Game").AddComponent<LevelLoader>(); l.player = p.transform; l.navigationAssist = nav;
        GameSession.IsActive = true;
        GameFlags.RestoreAll(new[] { "talked_to_rival", "heard_guide_outside" });
        l.LoadRoom("testtown", "from_rivals_house");
        TestWorld.Frames(5);
        Input.Press(KeyCode.N);
        for (int i = 0; i < 400 && l.CurrentRoomId == "testtown"; i++)
        {
            Input.Press(KeyCode.W);
            TestWorld.Frames(1);
            if (i % 10 == 0) o.WriteLine(i + " " + p.transform.position + " fwd " + p.transform.forward + " blocked " + GameplayInput.Blocked);
        }
        o.WriteLine(l.CurrentRoomId + " " + p.transform.position);
    }
}
