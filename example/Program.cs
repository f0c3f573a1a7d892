// Hace la parte del juego y nada más: arranca el plug-in, cambia de escena, corre los frames en
// tiempo real e imprime lo que se ve en pantalla cada vez que cambia.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using CustomLoadingScreens;
using UnityEngine;

var loads = new List<(GameScenes scene, double seconds)>();
bool ok = args.Length >= 2 && Directory.Exists(Path.Combine(args[0], "GameData/CustomLoadingScreens/PluginData"));
foreach (string arg in args.Skip(1))
{
    string[] parts = arg.Split(':');
    double seconds = 2;
    ok &= Enum.TryParse(parts[0], true, out GameScenes scene) && Enum.IsDefined(scene)
        && (parts.Length == 1 || double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out seconds));
    loads.Add((scene, seconds));
}
if (!ok)
{
    Console.Error.WriteLine("uso: Example <carpeta del juego, con GameData/CustomLoadingScreens/PluginData> <ESCENA>[:<segundos de carga>] ...  escenas: "
        + string.Join(", ", Enum.GetNames<GameScenes>()));
    return 2;
}

KSPUtil.ApplicationRootPath = Path.GetFullPath(args[0]);
AddonLoader.StartAddons(typeof(LoadingScreenController).Assembly);
var clock = Stopwatch.StartNew();
double last = 0, printed = 0;
string lastShape = null, lastScreen = null;

foreach (var (scene, seconds) in loads)
{
    Console.WriteLine("-- LoadScene(" + scene + ")");
    HighLogic.LoadScene(scene);
    Run(seconds, false);
    Console.WriteLine("-- escena cargada: " + scene);
    HighLogic.CompleteLoad();
    Run(10, true);
}
EngineLoop.Quit();
return 0;

// Unos 60 frames por segundo hasta que pasen los segundos o, si se pide, hasta que no se dibuje nada.
void Run(double seconds, bool untilClear)
{
    double end = clock.Elapsed.TotalSeconds + seconds;
    do
    {
        Thread.Sleep(16);
        double now = clock.Elapsed.TotalSeconds;
        EngineLoop.Frame((float)(now - last));
        last = now;
        Print(now);
    } while (clock.Elapsed.TotalSeconds < end && !(untilClear && GUI.Drawn.Count == 0));
}

// Una línea cuando cambia lo dibujado; los cambios de alfa de un fundido, cada medio segundo.
void Print(double now)
{
    var shape = new List<string>();
    var screen = new List<string>();
    string lastText = null;
    foreach (Drawing d in GUI.Drawn)
    {
        if (d.text == lastText && d.text != null) continue;
        lastText = d.text;
        string item = d.text != null ? "\"" + d.text + "\"" : d.texture.width + "x" + d.texture.height + " " + d.scaleMode;
        shape.Add(item);
        screen.Add(d.text != null ? item : item + " a=" + d.alpha.ToString("0.00", CultureInfo.InvariantCulture));
    }
    string s = string.Join(" | ", shape), full = string.Join(" | ", screen);
    if (s == lastShape && (full == lastScreen || now - printed < 0.5)) return;
    lastShape = s;
    lastScreen = full;
    printed = now;
    Console.WriteLine(Time.realtimeSinceStartup.ToString("0.00", CultureInfo.InvariantCulture) + " s  " + (full.Length > 0 ? full : "(nada)"));
}
