using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using CustomLoadingScreens;
using HarmonyLib;
using KSP.Localization;
using UnityEngine;
using Xunit;

// Las pruebas comparten la Instance estática y el parche de Harmony: nada en paralelo.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Un juego de stand-in por prueba: carpeta propia, addons del plug-in, frames de paso fijo.</summary>
public abstract class GameTest : IDisposable
{
    const float Step = 0.02f;
    readonly string root = Path.Combine(Path.GetTempPath(), "cls-" + Guid.NewGuid().ToString("N"));
    readonly StringWriter log = new StringWriter();
    readonly TextWriter console = Console.Out;

    protected GameTest()
    {
        KSPUtil.ApplicationRootPath = root;
        Directory.CreateDirectory(Data);
        Console.SetOut(log);
    }

    protected string Data => Path.Combine(root, "GameData/CustomLoadingScreens/PluginData");
    protected string Log => log.ToString();

    // La ruta del archivo en PluginData, con su carpeta ya creada.
    protected string DataFile(string file)
    {
        string path = Path.Combine(Data, file);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        return path;
    }

    protected void Write(string file, string text) { File.WriteAllText(DataFile(file), text); }

    protected void Image(string file, string source = "wide.png")
    {
        File.Copy(Path.Combine(AppContext.BaseDirectory, "data", source), DataFile(file));
    }

    /// <summary>Arranque del juego: crea los addons y queda en la escena dada.</summary>
    protected static void Start(GameScenes scene = GameScenes.SPACECENTER)
    {
        AddonLoader.StartAddons(typeof(LoadingScreenController).Assembly);
        HighLogic.LoadedScene = scene;
        Run(0.1f);
    }

    protected static void Run(float seconds)
    {
        for (int i = (int)Math.Round(seconds / Step); i > 0; i--) EngineLoop.Frame(Step);
    }

    // Las imágenes dibujadas, sin el fondo negro de 1x1.
    protected static Drawing[] Images => GUI.Drawn.Where(d => d.texture != null && d.texture.width > 1).ToArray();
    protected static string[] Labels => GUI.Drawn.Where(d => d.text != null).Select(d => d.text).ToArray();

    [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
    static extern int mciSendString(string command, StringBuilder ret, int retLen, IntPtr callback);

    /// <summary>Lee o manda al dispositivo de sonido lo mismo que el plug-in.</summary>
    protected static string Mci(string command)
    {
        var ret = new StringBuilder(64);
        int err = mciSendString(command, ret, ret.Capacity, IntPtr.Zero);
        return err == 0 ? ret.ToString() : "error " + err;
    }

    public void Dispose()
    {
        EngineLoop.Quit();
        var controller = LoadingScreenController.Instance;
        if (controller != null) UnityEngine.Object.Destroy(controller.gameObject);
        new Harmony("customloadingscreens").UnpatchAll("customloadingscreens");
        HighLogic.LoadedScene = GameScenes.LOADING;
        GameSettings.MASTER_VOLUME = 1f;
        Localizer.CurrentLanguage = "en-us";
        Console.SetOut(console);
        Directory.Delete(root, true);
    }
}
