// Hook for the game's placeholder content (issue 8): GameBoot calls Build at the start of a boot.
// The content developer implements BuildContent in stubs/Game/Content*.cs (static partial void BuildContent(ZNetScene scene, ObjectDB db)).
// When it runs: scene and db are inactive (their Awake runs after Build), EnvMan.instance and DungeonDB.instance exist,
// WorldGenerator.instance is initialised; keep prefab templates under an inactive parent so they never wake.
public static partial class GameContent
{
    public static void Build(ZNetScene scene, ObjectDB db) => BuildContent(scene, db);
    static partial void BuildContent(ZNetScene scene, ObjectDB db);
}
