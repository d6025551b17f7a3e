using System.Collections.Generic;
using ObriNia;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ChildrenOfTheAncientHeart
{
    // The Heart Portal's destination window: the server's list of portals, one choice each, and
    // a choice for none. Built with ObriNia's kit on the inventory screen.
    internal static class BelbetraPortalWindow
    {
        private const float Reach = 6f;   // walking further from the portal closes the window
        private const float Width = 560f;
        private const float Row = 40f;

        private static GameObject window;
        private static BelbetraHeartPortalPiece door;

        internal static bool IsOpen => window != null;

        // shows the window at once and asks the server for the portals; its answer comes to Fill
        internal static void Open(BelbetraHeartPortalPiece portal)
        {
            Close();
            if (portal == null || portal.Id.IsNone() || InventoryGui.instance == null || ZRoutedRpc.instance == null) return;
            door = portal;
            if (!UiKit.skin) UiKit.Discover();
            Image panel = UiKit.Box("BELBETRA portal window", InventoryGui.instance.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero, UiKit.panelColor);
            if (UiKit.skin)
            {
                panel.sprite = UiKit.panelSprite;
                panel.type = UiKit.panelType;
                panel.pixelsPerUnitMultiplier = UiKit.panelPpu;
                if (UiKit.panelMaterial != null) panel.material = UiKit.panelMaterial;
            }
            window = panel.gameObject;
            window.AddComponent<BelbetraPortalWindowWatch>();
            // the waiting state goes up first: on a host the answer may come back within the call
            Fill(new List<BelbetraHeartPortals.Entry>(), false);
            ZPackage pkg = new ZPackage();
            pkg.Write(portal.Id);
            ZRoutedRpc.instance.InvokeRoutedRPC("BELBETRA_PortalList", pkg);
        }

        // answered false: the server has not answered yet
        internal static void Fill(List<BelbetraHeartPortals.Entry> list, bool answered)
        {
            if (!IsOpen) return;
            Transform old = window.transform.Find("rows");
            if (old != null) UnityEngine.Object.Destroy(old.gameObject);
            int lines = (answered ? list.Count : 1) + 1;
            float height = 70f + lines * Row + 20f;
            RectTransform rect = (RectTransform)window.transform;
            rect.offsetMin = new Vector2(-Width * 0.5f, -height * 0.5f);
            rect.offsetMax = new Vector2(Width * 0.5f, height * 0.5f);
            Transform rows = UiKit.Rect("rows", window.transform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            string name = door != null && door.PortalName.Length > 0 ? "Heart Portal \"" + door.PortalName + "\"" : "Heart Portal";
            UiKit.Label("title", rows, new Vector2(0f, 1f), Vector2.one, new Vector2(20f, -60f), new Vector2(-20f, -14f), name + " - where to?", 28f, UiKit.titleColor, TextAlignmentOptions.Center);
            float y = -70f;
            if (!answered)
            {
                UiKit.Label("waiting", rows, new Vector2(0f, 1f), Vector2.one, new Vector2(24f, y - Row), new Vector2(-24f, y), "Asking the server for the portals...", 22f, UiKit.bodyColor, TextAlignmentOptions.Center);
                y -= Row;
            }
            else
            {
                foreach (BelbetraHeartPortals.Entry entry in list)
                {
                    ZDOID target = entry.Id;
                    UiKit.Label("portal", rows, new Vector2(0f, 1f), Vector2.one, new Vector2(24f, y - Row + 4f), new Vector2(-160f, y), entry.Name + (entry.Busy ? "  (connected elsewhere)" : ""), 22f, UiKit.bodyColor, TextAlignmentOptions.Left, true);
                    Button choose = UiKit.MakeButton("choose", rows, Vector2.one, Vector2.one, new Vector2(-150f, y - Row + 4f), new Vector2(-24f, y), "Choose", UiKit.titleColor, () => Choose(target), out _, 22f);
                    // the server refuses a portal connected to another one
                    choose.interactable = !entry.Busy;
                    y -= Row;
                }
            }
            UiKit.MakeButton("none", rows, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(-130f, y - Row), new Vector2(130f, y - 4f), "No destination", UiKit.titleColor, () => Choose(ZDOID.None), out _, 22f);
        }

        private static void Choose(ZDOID target)
        {
            if (door != null && ZRoutedRpc.instance != null)
            {
                ZPackage pkg = new ZPackage();
                pkg.Write(door.Id);
                pkg.Write(target);
                ZRoutedRpc.instance.InvokeRoutedRPC("BELBETRA_PortalSet", pkg);
            }
            Close();
        }

        internal static void Close()
        {
            if (window != null) UnityEngine.Object.Destroy(window);
            window = null;
            door = null;
        }

        // every frame while open: the portal gone, the player dead or walked away closes it
        internal static void Watch()
        {
            if (!IsOpen) return;
            Player player = Player.m_localPlayer;
            if (door == null || player == null || player.IsDead() || Vector3.Distance(player.transform.position, door.transform.position) > Reach) Close();
        }
    }
}
