// Job 22: the heart portal's destination window, opened with E as the game does, and the way through.
using System.Linq;
using ChildrenOfTheAncientHeart;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class PortalWindowTests : IClassFixture<TestWorld>
{
    private readonly TestWorld world;

    public PortalWindowTests(TestWorld world) => this.world = world;

    private static GameObject Window()
    {
        BelbetraPortalWindowWatch watch = Object.FindObjectsByType<BelbetraPortalWindowWatch>(FindObjectsSortMode.None).SingleOrDefault();
        return watch != null ? watch.gameObject : null;
    }

    [Fact]
    public void OpeningOneHeartPortalListsTheOthersAndChoosingOnePairsThem()
    {
        world.Step(2);
        Player player = Player.m_localPlayer;
        Vector3 at = player.transform.position;
        GameObject heart = ZNetScene.instance.GetPrefab("BELBETRA_HeartPortal");
        GameObject here = Object.Instantiate(heart, at + new Vector3(0f, 0f, 3f), Quaternion.identity);
        GameObject far = Object.Instantiate(heart, at + new Vector3(40f, 0f, 0f), Quaternion.Euler(0f, 90f, 0f));
        GameObject wood = Object.Instantiate(ZNetScene.instance.GetPrefab("portal_wood"), at + new Vector3(-30f, 0f, 0f), Quaternion.identity);
        ZDO hereZdo = here.GetComponent<ZNetView>().GetZDO();
        ZDO farZdo = far.GetComponent<ZNetView>().GetZDO();
        farZdo.Set("belbetra_hp_name", "Far");
        wood.GetComponent<ZNetView>().GetZDO().Set("tag", "Home");
        world.Step(2);

        // E on the portal: the server's list comes back through the routed RPCs
        BelbetraHeartPortalPiece door = here.GetComponent<BelbetraHeartPortalPiece>();
        Assert.True(door.Interact(player, false, false));
        world.Step(2);
        GameObject window = Window();
        Assert.NotNull(window);
        Assert.True(InventoryGui.IsVisible());
        TMP_Text[] names = window.GetComponentsInChildren<TMP_Text>(true).Where(t => t.name == "portal").ToArray();
        Assert.Equal(new[] { "Far", "Home" }, names.Select(t => t.text).OrderBy(t => t).ToArray());
        Button[] choose = window.GetComponentsInChildren<Button>(true).Where(b => b.name == "choose").ToArray();
        Assert.Equal(2, choose.Length);
        Assert.NotNull(window.GetComponentsInChildren<Button>(true).SingleOrDefault(b => b.name == "none"));

        // choosing the other heart portal pairs the two and closes the window
        choose[System.Array.FindIndex(names, t => t.text == "Far")].onClick.Invoke();
        world.Step(2);
        Assert.Null(Window());
        Assert.False(InventoryGui.IsVisible());
        Assert.Equal(farZdo.m_uid, hereZdo.GetZDOID("belbetra_hp_target"));
        Assert.Equal(hereZdo.m_uid, farZdo.GetZDOID("belbetra_hp_target"));
        Assert.Equal("Far", hereZdo.GetString("belbetra_hp_tname"));

        // walking into the door sends the player out in front of the other one
        Transform trigger = here.transform.Find("door");
        player.transform.position = trigger.position + Vector3.down;
        world.RunFor(1f);
        Vector3 landing = far.transform.position + Quaternion.Euler(0f, 90f, 0f) * Vector3.forward * 2.2f + Vector3.up;
        // across the ground: the player lands on whatever ground is there
        Vector3 off = player.transform.position - landing;
        Assert.True(new Vector2(off.x, off.z).magnitude < 0.5f, "the player stands at " + player.transform.position + ", not at " + landing);

        // the window closes itself when the player walks away
        Assert.True(far.GetComponent<BelbetraHeartPortalPiece>().Interact(player, false, false));
        world.Step(2);
        Assert.NotNull(Window());
        player.transform.position = far.transform.position + new Vector3(0f, 0f, 20f);
        world.Step(3);
        Assert.Null(Window());
    }
}
