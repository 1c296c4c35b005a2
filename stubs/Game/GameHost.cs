// Stand-in for the game executable's own start: its vanilla content is one hex-named game
// bundle (embedded here); Start sets up audio, the HUD, localization and the start menu;
// EnterWorld makes the world's objects (ZNet, ZNetScene, ObjectDB, the local Player) as a login does.
using System.IO;
using System.Reflection;
using UnityEngine;

public static class GameHost
{
    public const string GameBundleName = "9f3c2a1b";
    private static GameObject s_world;

    public static AssetBundle GameBundle { get; private set; }

    /// <summary>The game's start, up to the start menu, in the language given.</summary>
    public static void Start(string language)
    {
        if (GameBundle == null)
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(GameBundleName))
                GameBundle = AssetBundle.LoadFromStream(s);
        Object.Instantiate(GameBundle.LoadAsset<GameObject>("_AudioMan"));
        Object.Instantiate(GameBundle.LoadAsset<GameObject>("_Hud"));
        Localization.Initialize(language);
        new GameObject("_FejdStartup").AddComponent<FejdStartup>();
    }

    /// <summary>A login: leaves the world in play, if any, and makes the new one.</summary>
    public static Player EnterWorld(bool dedicated = false)
    {
        if (s_world != null) Object.DestroyImmediate(s_world);
        ZNet.m_isDedicated = dedicated;
        s_world = new GameObject("_GameMain");
        s_world.AddComponent<ZNet>();
        s_world.AddComponent<ZoneSystem>();
        s_world.AddComponent<Game>();
        s_world.AddComponent<GameCamera>();
        s_world.AddComponent<MessageHud>();
        Object.Instantiate(GameBundle.LoadAsset<GameObject>("_NetScene"), s_world.transform);
        Object.Instantiate(GameBundle.LoadAsset<GameObject>("_ObjectDB"), s_world.transform);
        Player.m_localPlayer = Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), s_world.transform).GetComponent<Player>();
        return Player.m_localPlayer;
    }
}
