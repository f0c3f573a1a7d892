// Stand-in del juego (su Assembly-CSharp.dll), que aquí no se puede tener: sólo los tipos y
// miembros que usa el plug-in, más el cargador de addons y el fin de una carga de escena, que
// hace el anfitrión.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum GameScenes { LOADING, LOADINGBUFFER, SPACECENTER, EDITOR, FLIGHT, TRACKSTATION }

[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
    public enum Startup { Instantly }

    public readonly Startup startup;
    public readonly bool once;

    public KSPAddon(Startup startup, bool once) { this.startup = startup; this.once = once; }
}

public static class AddonLoader
{
    /// <summary>Al arrancar, el juego crea cada clase [KSPAddon(Startup.Instantly)] en su propio GameObject.</summary>
    public static void StartAddons(Assembly assembly)
    {
        foreach (Type t in assembly.GetTypes())
        {
            var addon = t.GetCustomAttribute<KSPAddon>();
            if (addon != null && addon.startup == KSPAddon.Startup.Instantly) new GameObject(t.Name).AddComponent(t);
        }
    }
}

public class HighLogic
{
    public static GameScenes LoadedScene = GameScenes.LOADING;
    static GameScenes? loading;

    // Sin inlining, para que Harmony pueda parchearlo.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void LoadScene(GameScenes scene) { loading = scene; }

    /// <summary>El anfitrión termina la carga: la escena queda cargada, su GUI lista y, en vuelo, la nave.</summary>
    public static void CompleteLoad()
    {
        if (loading == null) return;
        EngineLoop.UnloadScene();
        LoadedScene = loading.Value;
        loading = null;
        GameEvents.onLevelWasLoadedGUIReady.Fire(LoadedScene);
        if (LoadedScene == GameScenes.FLIGHT) GameEvents.onFlightReady.Fire();
    }
}

public class EventData<T>
{
    readonly List<Action<T>> handlers = new List<Action<T>>();
    public void Add(Action<T> handler) { handlers.Add(handler); }
    public void Remove(Action<T> handler) { handlers.Remove(handler); }
    public void Fire(T data) { foreach (var h in handlers.ToArray()) h(data); }
}

public class EventVoid
{
    readonly List<Action> handlers = new List<Action>();
    public void Add(Action handler) { handlers.Add(handler); }
    public void Remove(Action handler) { handlers.Remove(handler); }
    public void Fire() { foreach (var h in handlers.ToArray()) h(); }
}

public static class GameEvents
{
    public static readonly EventData<GameScenes> onLevelWasLoadedGUIReady = new EventData<GameScenes>();
    public static readonly EventVoid onFlightReady = new EventVoid();
}

public static class GameSettings
{
    public static float MASTER_VOLUME = 1f;
}

public static class KSPUtil
{
    // La pone el anfitrión: la carpeta del juego, la que contiene GameData.
    public static string ApplicationRootPath = "";
}

namespace KSP.Localization
{
    public static class Localizer
    {
        public static string CurrentLanguage = "en-us";
    }
}
