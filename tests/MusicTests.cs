/*
 * Drives the plug-in through scene loads in the game loop and reads the background track back
 * through MCI status queries on the clsmusic alias. The track starts with the loading screen,
 * fades and pauses once the scene completes, and resumes from that spot on the next screen. Each
 * case writes its data files before Start and before loading a scene. Volumes read back as whole
 * numbers, and lengths and positions as milliseconds.
 */
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

public class MusicTests : GameTest
{
    // Una pista WAV muda de 8 kHz, 8 bits, mono.
    void Wav(string file, int seconds)
    {
        using var w = new BinaryWriter(File.Create(DataFile(file)));
        // At 8000 one-byte mono samples a second, the data chunk takes 8000 bytes per second. A 3
        // s track gives 24000 bytes and a length of 3000 ms, and the RIFF size adds the 36 header
        // bytes that follow it.
        int size = 8000 * seconds;
        w.Write("RIFF"u8); w.Write(36 + size); w.Write("WAVEfmt "u8); w.Write(16);
        w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(8000); w.Write((short)1); w.Write((short)8);
        w.Write("data"u8); w.Write(size); w.Write(new byte[size]);
    }

    void ShowEditorWithMusic()
    {
        Wav("Music/track.wav", 3);
        Image("Screens/wide.png");
        Start();
        HighLogic.LoadScene(GameScenes.EDITOR);
        Run(0.1f);
    }

    /// <summary>
    /// Only numeric replies parse; an error reply makes int.Parse throw and fails the case.
    /// </summary>
    static int Status(string item) => int.Parse(Mci("status clsmusic " + item));

    [Fact]
    public void MusicPlaysWithTheScreenFadesPausesAndResumesWhereItPaused()
    {
        Write("settings.cfg", "musicVolume = 0.8");
        GameSettings.MASTER_VOLUME = 0.5f;
        ShowEditorWithMusic();
        // musicVolume 0.8 times master volume 0.5 reads back as 400, and the 3 s file reports
        // 3000.
        Assert.Equal(("playing", 400, 3000), (Mci("status clsmusic mode"), Status("volume"), Status("length")));
        Mci("play clsmusic from 1200 repeat");   // como si la pista llevara 1,2 s
        HighLogic.CompleteLoad();
        Run(1.3f);
        // Partway through the fade the volume lies strictly between silence and the full 400.
        Assert.InRange(Status("volume"), 1, 399);
        Run(0.5f);
        // The track is paused rather than stopped, so its position survives until the next screen.
        Assert.Equal("paused", Mci("status clsmusic mode"));

        HighLogic.LoadScene(GameScenes.TRACKSTATION);
        Assert.Equal(("playing", 400), (Mci("status clsmusic mode"), Status("volume")));
        // The resume starts from 1200 plus the time the track kept playing during the fade.
        Assert.InRange(Status("position"), 1200, 1500);
        // A single log line names the track across both screens.
        Assert.Single(Regex.Matches(Log, "Música: .*track.wav"));
        EngineLoop.Quit();
        // After quitting, status fails just as it does when no music was ever opened.
        Assert.Equal("error 263", Mci("status clsmusic mode"));
    }

    [Fact]
    public void ResumeIsClampedBeforeTheEndAndVolumeIsSentOnlyWhenItChanges()
    {
        GameSettings.MASTER_VOLUME = 0f;
        ShowEditorWithMusic();
        Assert.Equal(0, Status("volume"));
        // Setting 777 directly would expose any later volume command, because a resent 0 would
        // overwrite it.
        Mci("setaudio clsmusic volume to 777");
        Mci("play clsmusic from 2900 repeat");
        HighLogic.CompleteLoad();
        Run(2f);
        // El fundido no vuelve a mandar un 0 que no ha cambiado.
        Assert.Equal(("paused", 777), (Mci("status clsmusic mode"), Status("volume")));

        HighLogic.LoadScene(GameScenes.TRACKSTATION);
        // Playing from 2.9 s of a 3 s track, the resume lands between 2 and 2.2 s instead of at
        // the end.
        Assert.InRange(Status("position"), 2000, 2200);
    }

    [Fact]
    public void ALoadDuringTheFadeBringsTheMusicBackToFullVolume()
    {
        ShowEditorWithMusic();
        HighLogic.CompleteLoad();
        Run(1.3f);
        // With default settings, full volume reads 600, and a load in mid-fade must restore it.
        Assert.InRange(Status("volume"), 1, 599);
        HighLogic.LoadScene(GameScenes.TRACKSTATION);
        Assert.Equal(("playing", 600), (Mci("status clsmusic mode"), Status("volume")));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void NoMusicWithoutAMusicFolderOrATrack(bool folder)
    {
        if (folder) Write("Music/notes.txt", "no es música");
        Image("Screens/wide.png");
        Start();
        HighLogic.LoadScene(GameScenes.EDITOR);
        Run(0.1f);
        // The image screen still appears even though no music starts.
        Assert.Single(Images);
        Assert.Equal("error 263", Mci("status clsmusic mode"));
    }
}
