/*
 * Checks where tips, their heading and the loading text come from: the tips file chosen by
 * language, its scene sections, the built-in set as fallback, and settings.cfg read with or
 * without its wrapping node. Each case writes its files, then ShowEditor starts the plug-in and
 * opens an EDITOR screen, and the checks read the log and the labels drawn.
 */
using KSP.Localization;
using UnityEngine;
using Xunit;

public class TipsAndSettingsTests : GameTest
{
    void ShowEditor()
    {
        Image("Screens/wide.png");
        Start();
        HighLogic.LoadScene(GameScenes.EDITOR);
        Run(0.1f);
    }

    [Fact]
    public void TipsComeFromTheLanguageFileByScene()
    {
        Localizer.CurrentLanguage = "es_ES";
        // The // comment is stripped from the EDITOR tip, and MUN is no scene, so it is warned
        // about and dropped, which leaves General and Editor.
        Write("tips.es.cfg", "KERBAL_TIPS\n{\n header = CONSEJO\n loading = Espera\n ANY { tip = General }\n EDITOR\n {\n  tip = Editor // del editor\n }\n MUN { tip = Luna }\n}");
        Write("tips.en.cfg", "ANY { tip = English }");
        ShowEditor();
        // The game language is lowercased, and es picks tips.es.cfg over tips.en.cfg.
        Assert.Contains("Idioma: es_es -> tips.es.cfg", Log);
        Assert.Contains("[WRN] [CustomLoadingScreens] Sección de tips desconocida: MUN", Log);
        Assert.Contains("2 consejos cargados", Log);
        // Label 0 is the header, 2 is the tip and 4 is the loading text with its dots.
        Assert.Equal("CONSEJO", Labels[0]);
        Assert.Contains(Labels[2], new[] { "General", "Editor" });
        Assert.StartsWith("Espera", Labels[4]);
        // The third draw is a one-pixel strip at 0.6 alpha, stretched across the full width.
        Drawing strip = GUI.Drawn[2];
        Assert.Equal((1, 0.6f, 1920f), (strip.texture.width, strip.alpha, strip.rect.width));

        HighLogic.CompleteLoad();
        Run(2f);
        HighLogic.LoadScene(GameScenes.TRACKSTATION);
        Run(0.1f);
        // TRACKSTATION has no section of its own, so only the ANY tip applies.
        Assert.Equal("General", Labels[2]);
    }

    /// <summary>
    /// auto follows es_ES to tips.es.cfg. An explicit fr overrides the game, but with no
    /// tips.fr.cfg it takes tips.en.cfg. auto with no game language becomes en-us, and with no
    /// tips.en.cfg it uses tips.cfg.
    /// </summary>
    [Theory]
    [InlineData("auto", "es_ES", true, "es_es -> tips.es.cfg")]
    [InlineData("fr", "es_ES", true, "fr -> tips.en.cfg")]
    [InlineData("auto", "", false, "en-us -> tips.cfg")]
    public void TipFileFollowsTheLanguage(string setting, string game, bool english, string chosen)
    {
        Write("settings.cfg", "language = " + setting);
        Localizer.CurrentLanguage = game;
        Write("tips.es.cfg", "ANY { tip = Hola }");
        Write("tips.cfg", "ANY { tip = Hello }");
        if (english) Write("tips.en.cfg", "ANY { tip = Hi }");
        ShowEditor();
        Assert.Contains("Idioma: " + chosen, Log);
    }

    [Fact]
    public void BuiltInTipsLoseTheirPrefixWhenTheFileGivesNone()
    {
        Write("tips.en.cfg", "header = AVISO\nSPACE { tip = Nada }");
        ShowEditor();
        // The file's only tip sits under SPACE, and the log reports 42 tips, the built-in set,
        // while the top-level header still replaces the heading.
        Assert.Contains("42 consejos cargados", Log);
        Assert.Equal("AVISO", Labels[0]);
        Assert.DoesNotContain("Consejo", Labels[2]);
    }

    [Theory]
    [InlineData("CUSTOM_LOADING_SCREENS\n{\n{0}\n}")]
    [InlineData("{0}")]
    public void SettingsWithOrWithoutTheirNodeReplaceTheSceneList(string layout)
    {
        // Replace is used rather than string.Format because the layouts contain literal braces.
        Write("settings.cfg", layout.Replace("{0}", "scenes = EDITOR, MOON\nloadingText = Espera\nshowTips = false"));
        Image("Screens/wide.png");
        Start();
        HighLogic.LoadScene(GameScenes.TRACKSTATION);
        Run(0.1f);
        // The listed scenes replace the default list, so TRACKSTATION gets no screen.
        Assert.Empty(GUI.Drawn);
        HighLogic.LoadScene(GameScenes.EDITOR);
        Run(0.1f);
        // With showTips false, only two labels remain, and both carry the loading text.
        Assert.Equal(2, Labels.Length);
        Assert.All(Labels, l => Assert.StartsWith("Espera", l));
        Assert.Contains("[WRN] [CustomLoadingScreens] Escena desconocida: MOON", Log);
    }
}
