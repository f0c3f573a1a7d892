/*
 * Checks the loading screen as drawn through the GUI recorder: which scene changes show it, which
 * image it picks, how long it holds, and how it fades, rotates and frees textures. Each case puts
 * images or settings in place, calls Start, then drives LoadScene, CompleteLoad, game events and
 * timed Run steps. Images and Labels give the current frame's draws, and the Log text shows what
 * was logged.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using CustomLoadingScreens;
using UnityEngine;
using Xunit;

public class ScreenTests : GameTest
{
    [Fact]
    public void StartKeepsOneInstanceAcrossScenesAndPatchesLoadScene()
    {
        Image("Screens/wide.png");
        Start(GameScenes.LOADING);
        var first = LoadingScreenController.Instance;
        // Unity's overloaded == treats a destroyed object as null, so this check and the later
        // ones prove the instance is still alive.
        Assert.True(first != null);
        Assert.Contains("[CustomLoadingScreens] Listo.", Log);
        // Una segunda copia se destruye sola y deja la primera suscrita.
        Assert.True(new GameObject("copia").AddComponent(typeof(LoadingScreenController)) == null);
        Assert.Same(first, LoadingScreenController.Instance);

        HighLogic.LoadScene(GameScenes.SPACECENTER);
        HighLogic.CompleteLoad();
        // Loading and completing a scene leaves the kept instance alive.
        Assert.True(first != null);
        HighLogic.LoadScene(GameScenes.EDITOR);
        Run(0.1f);
        Assert.Single(Images);
        HighLogic.CompleteLoad();
        Run(1.8f);
        // 1.8 s after the load completes, the screen has faded and nothing is drawn.
        Assert.Empty(GUI.Drawn);
    }

    [Fact]
    public void ScreenHoldsUntilTheSceneIsReadyThenFadesAndFreesItsTexture()
    {
        Image("Screens/wide.png");
        Start();
        HighLogic.LoadScene(GameScenes.EDITOR);
        Run(0.5f);
        HighLogic.LoadScene(GameScenes.TRACKSTATION);   // sólo cambia el destino
        var captions = new HashSet<string>();
        // 100 frames of 0.02 s sample the caption for 2 s; it cycles through four texts that start
        // with Cargando.
        for (int i = 0; i < 100; i++) { Run(0.02f); captions.UnionWith(Labels.Where(l => l.StartsWith("Cargando"))); }
        Drawing image = Images.Single();
        // The 1×1 backdrop texture is stretched to the 1920-wide screen.
        Assert.Equal((1, 1920f), (GUI.Drawn[0].texture.width, GUI.Drawn[0].rect.width));   // fondo negro
        // wide.png reads 64 wide, and the default scale mode is cover (ScaleAndCrop) at full
        // opacity.
        Assert.Equal((64, ScaleMode.ScaleAndCrop, 1f), (image.texture.width, image.scaleMode, image.alpha));
        Assert.Equal(4, captions.Count);
        Assert.Contains("Cargando...", captions);
        // The second LoadScene, made while the screen is up, logs nothing new.
        Assert.Single(Regex.Matches(Log, "Mostrando pantalla"));

        HighLogic.CompleteLoad();
        // The image holds at full alpha 0.9 s after completion, is fading by 1.2 s and has gone by
        // 1.7 s.
        Run(0.9f);
        Assert.Equal(1f, Images.Single().alpha);
        Run(0.3f);
        Assert.InRange(Images.Single().alpha, 0.1f, 0.9f);
        Run(0.5f);
        Assert.Empty(GUI.Drawn);
        // The texture it drew has been destroyed, so Unity compares it equal to null.
        Assert.True(image.texture == null);
    }

    /// <summary>
    /// Coming from LOADING or LOADINGBUFFER shows nothing, LOADING is not a screened destination,
    /// and a folder with only a text file and an undecodable .png shows nothing.
    /// </summary>
    [Theory]
    [InlineData(GameScenes.LOADING, GameScenes.EDITOR, true)]
    [InlineData(GameScenes.LOADINGBUFFER, GameScenes.EDITOR, true)]
    [InlineData(GameScenes.SPACECENTER, GameScenes.LOADING, true)]
    [InlineData(GameScenes.SPACECENTER, GameScenes.EDITOR, false)]
    public void NoScreenFromLoadingScenesIntoUnlistedOnesOrWithoutAnImage(GameScenes from, GameScenes to, bool image)
    {
        if (image) Image("Screens/wide.png");
        else { Write("Screens/notes.txt", "texto"); Write("Screens/fake.png", "no es una imagen"); }
        Start(from);
        HighLogic.LoadScene(to);
        Run(0.5f);
        Assert.Empty(GUI.Drawn);
        Assert.DoesNotContain("Mostrando pantalla", Log);
    }

    [Fact]
    public void SceneFolderWinsOverTheRootFolder()
    {
        Image("Screens/wide.png");
        // This file reads 32 wide, against 64 for wide.png.
        Image("Screens/EDITOR/tall.png", "tall.png");
        Start();
        HighLogic.LoadScene(GameScenes.EDITOR);
        // Five seconds passes the 4 s default rotation, yet only the EDITOR-folder image shows, so
        // root images don't join that scene's pool.
        Run(5f);
        Assert.Equal(32, Images.Single().texture.width);
        HighLogic.CompleteLoad();
        Run(2f);
        HighLogic.LoadScene(GameScenes.TRACKSTATION);
        Run(0.1f);
        // A scene without its own folder falls back to the root image.
        Assert.Equal(64, Images.Single().texture.width);
    }

    [Fact]
    public void FlightHoldsUntilFlightReadyPlusItsExtraDelay()
    {
        Image("Screens/wide.png");
        Start();
        HighLogic.LoadScene(GameScenes.FLIGHT);
        GameEvents.onLevelWasLoadedGUIReady.Fire(GameScenes.FLIGHT);
        // With only the GUI-ready event, flight keeps the screen at full alpha even after 10 s.
        Run(10f);
        Assert.Equal(1f, Images.Single().alpha);
        GameEvents.onFlightReady.Fire();
        Run(1.4f);   // flightExtraDelay 1,5 s, más que minDisplayTime
        Assert.Equal(1f, Images.Single().alpha);
        Run(0.2f);
        // By 1.6 s after onFlightReady the fade has begun.
        Assert.True(Images.Single().alpha < 1f);
    }

    [Fact]
    public void SafetyTimeoutReleasesAfterMinDisplayTimeAndNegativeFadeHidesAtOnce()
    {
        Write("settings.cfg", "safetyTimeout = 5\nminDisplayTime = 2\nfadeOutTime = -1");
        Image("Screens/wide.png");
        Start();
        HighLogic.LoadScene(GameScenes.FLIGHT);
        GameEvents.onLevelWasLoadedGUIReady.Fire(GameScenes.FLIGHT);
        // Without onFlightReady, release comes about 2 s after the 5 s timeout: the screen is
        // still up at 6.9 s and is gone by 7.1 s, with no fade because fadeOutTime is negative.
        Run(6.9f);
        Assert.Single(Images);
        Run(0.2f);
        Assert.Empty(GUI.Drawn);
    }

    [Theory]
    [InlineData("fit", ScaleMode.ScaleToFit)]
    [InlineData("cover", ScaleMode.ScaleAndCrop)]
    public void RotationCrossfadesAnotherImageAndTip(string scaleMode, ScaleMode mode)
    {
        // scaleMode is read from inside the CUSTOM_LOADING_SCREENS node.
        Write("settings.cfg", "CUSTOM_LOADING_SCREENS\n{\n    scaleMode = " + scaleMode + "\n}");
        Image("Screens/wide.png");
        Image("Screens/tall.png", "tall.png");
        Start();
        HighLogic.LoadScene(GameScenes.EDITOR);
        Run(3.9f);
        Texture2D first = Images.Single().texture;
        // Labels[2] is the tip text.
        string tip = Labels[2];
        Run(0.4f);   // cambio a los 4 s, a mitad del fundido de 0,6 s
        // During the crossfade the old image is drawn first and the new one over it.
        Drawing old = Images[0], now = Images[1];
        Assert.Same(first, old.texture);
        Assert.NotEqual(first.width, now.texture.width);
        Assert.Equal(mode, now.scaleMode);
        Assert.InRange(now.alpha, 0.1f, 0.9f);
        // With fit, the old image fades out as the new one fades in, so their alphas sum to 1;
        // with cover, the old one stays opaque underneath.
        Assert.Equal(mode == ScaleMode.ScaleToFit ? 1f - now.alpha : 1f, old.alpha, 3);
        Assert.NotEqual(tip, Labels[2]);
        Run(0.5f);
        Assert.Equal(1f, Images.Single().alpha);
        // Once the fade ends, the old texture is destroyed.
        Assert.True(first == null);
    }

    [Theory]
    [InlineData(1, "4")]
    [InlineData(2, "0")]
    public void RotationNeedsTwoFilesAndAPositiveInterval(int files, string interval)
    {
        Write("settings.cfg", "rotateInterval = " + interval);
        Image("Screens/wide.png");
        if (files == 2) Image("Screens/tall.png", "tall.png");
        Start();
        HighLogic.LoadScene(GameScenes.EDITOR);
        Run(0.1f);
        Texture2D shown = Images.Single().texture;
        Run(9f);
        Assert.Same(shown, Images.Single().texture);
    }
}
