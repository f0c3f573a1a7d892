/*
 * Shows a full-screen image with an optional tip, "loading" text and looping music over Kerbal
 * Space Program scene changes, and fades it out once the new scene is ready. A Harmony prefix on
 * HighLogic.LoadScene calls ShouldShow and Show, which pick a random image from PluginData/Screens
 * and move the state to WaitingForScene. The GUI-ready and flight-ready game events then call
 * MarkReady to enter Holding. Update then drives FadingOut and Hidden, rotates images and fades
 * the music volume in step with the screen. OnGUI draws everything from the shared fields alpha,
 * current, previous and currentTip, and music is played through Windows MCI under one alias.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using HarmonyLib;
using KSP.Localization;
using UnityEngine;

namespace CustomLoadingScreens
{
    /// <summary>
    /// Created once at startup and kept across scenes by DontDestroyOnLoad, so a single instance
    /// sees every scene change.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public class LoadingScreenController : MonoBehaviour
    {
        // Alias único de MCI: no choca con sonidos de otras mods.
        private const string Alias = "clsmusic";
        /// <summary>
        /// Set by the first Awake; the static Harmony prefix reaches the controller only through
        /// this field.
        /// </summary>
        public static LoadingScreenController Instance;

        /// <summary>
        /// Hidden means nothing is drawn. WaitingForScene covers the time until the target scene's
        /// ready event, Holding waits until readyTime, and FadingOut lowers alpha to zero.
        /// </summary>
        enum State { Hidden, WaitingForScene, Holding, FadingOut }

        // ---- Ajustes ----
        float fadeOutTime = 0.6f;
        /// <summary>
        /// Seconds the screen stays after the scene reports ready; MarkReady uses the larger of
        /// this and the per-scene extra delay.
        /// </summary>
        float minDisplayTime = 1.0f;
        float flightExtraDelay = 1.5f;
        /// <summary>
        /// Seconds after the GUI-ready event before the screen is released even if the flight-ready
        /// event never arrives.
        /// </summary>
        float safetyTimeout = 30f;
        bool cover = true;
        bool showText = true;
        bool showTips = true;
        string loadingText = "Cargando";
        /// <summary>
        /// Target scenes that get a loading screen; a "scenes" entry in settings.cfg replaces this
        /// whole set.
        /// </summary>
        HashSet<GameScenes> scenes = new HashSet<GameScenes> { GameScenes.SPACECENTER, GameScenes.EDITOR, GameScenes.FLIGHT, GameScenes.TRACKSTATION };
        bool playMusic = true;
        float musicVolume = 0.6f;
        float rotateInterval = 4f;
        float rotateFadeTime = 0.6f;
        bool rotateTips = true;
        /// <summary>
        /// "auto" defers to the game's own language in ResolveLanguage; any other value is used as
        /// the tip-file language tag.
        /// </summary>
        string language = "auto";

        // ---- Consejos (con atribución kerbal) ----
        bool tipsLoaded;
        string tipHeader = "CONSEJO KERBAL";
        List<string> generalTips = new List<string>();
        /// <summary>
        /// Tips keyed by target scene; PickTip gives these double weight against generalTips.
        /// </summary>
        Dictionary<GameScenes, List<string>> sceneTips = new Dictionary<GameScenes, List<string>>();
        string lastTip;

        /// <summary>
        /// Used only when no tip file yields any tip; LoadTips strips the leading prefix from each
        /// line before use.
        /// </summary>
        static readonly string[] fallbackTips = {
            "Consejo: Antes de despegar, verifica que el motor esté encendido.",
            "Consejo: Para alcanzar órbita, evita que tu trayectoria atraviese Kerbin.",
            "Consejo: Si el periapsis está bajo cero, no estás en una órbita muy sana.",
            "Consejo: Para circularizar, acelera cerca del apoapsis que acabas de crear.",
            "Consejo: Si el apoapsis sigue subiendo, quizá ya puedes dejar de acelerar.",
            "Consejo: Un TWR menor que 1 indica que Kerbin está ganando la discusión.",
            "Consejo: El giro de gravedad funciona mejor después de despegar, no antes.",
            "Consejo: Para llegar a la Muna, apunta donde estará cuando llegues.",
            "Consejo: Antes de aterrizar en la Muna, reduce la velocidad vertical.",
            "Consejo: Un paracaídas necesita atmósfera y algo que aún no haya impactado.",
            "Consejo: Para reentrar, coloca el escudo térmico entre la cápsula y el plasma.",
            "Consejo: La punta del cohete debe mirar hacia donde quieres ir. Normalmente arriba.",
            "Consejo: Si el cohete gira, añade control hasta que gire de forma menos educativa.",
            "Consejo: En el staging, enciende el motor antes de soltar la etapa que lo sostiene.",
            "Consejo: Separa una etapa cuando se quede sin combustible, no cuando te dé pena.",
            "Consejo: Para acoplar dos naves, colócalas en el mismo sitio a la misma velocidad.",
            "Consejo: El RCS ayuda a acoplar si también recuerdas llevar monopropelente.",
            "Consejo: Para tener comunicaciones, intenta no esconder la antena dentro de un tanque.",
            "Consejo: Los paneles solares producen más energía fuera de la sombra.",
            "Consejo: Guarda la ciencia antes de enviar al científico a una EVA improvisada.",
            "Consejo: Para recuperar ciencia, trae de vuelta la nave que contiene la ciencia.",
            "Consejo: El nodo de maniobra no se ejecuta solo; todavía necesitas quemar el motor.",
            "Consejo: Una maniobra cuesta menos delta-v si no necesitas corregirla tres veces.",
            "Consejo: Para aerofrenar, visita un planeta que tenga atmósfera antes de frenar.",
            "Consejo: Si el mapa dice impacto, la trayectoria ha tomado una decisión por ti.",
            "Consejo: En Eve, lleva más delta-v del que crees; luego lleva aún más.",
            "Consejo: Antes de una transferencia interplanetaria, sal del planeta actual.",
            "Consejo: Para volver a Kerbin, apunta a Kerbin y no al espacio entre planetas.",
            "Consejo: Las alas funcionan mejor cuando no apuntan en direcciones creativas.",
            "Consejo: Pon ruedas bajo el avión si quieres que la pista participe en el despegue.",
            "Consejo: El tren de aterrizaje va abajo hasta que aterrices; después es negociable.",
            "Consejo: Si una cápsula vuelve sin escudo térmico, la próxima puede llevar uno.",
            "Consejo: Jeb sonríe porque no ha visto la lista de etapas.",
            "Consejo: Antes de EVA, confirma que el kerbal y la nave comparten una órbita.",
            "Consejo: Un aterrizaje propulsado mejora cuando el motor apunta al suelo.",
            "Consejo: Si necesitas frenar, no sigas acelerando en la misma dirección.",
            "Consejo: Las patas de aterrizaje funcionan mejor cuando se despliegan antes del suelo.",
            "Consejo: Una sonda sin batería sigue siendo una sonda, pero muy silenciosa.",
            "Consejo: El SAS puede orientar la nave; no puede negociar con la física.",
            "Consejo: Si el cohete se desarma al despegar, considera añadir menos cohete.",
            "Consejo: La estación espacial será más estable si todas sus piezas siguen unidas.",
            "Consejo: El botón de revertir vuelo es una herramienta de ingeniería iterativa."
        };

        string rootDir, screensDir;
        /// <summary>
        /// One generator shared by the image, track and tip picks.
        /// </summary>
        System.Random rng = new System.Random();

        // ---- Estado ----
        State state = State.Hidden;
        /// <summary>
        /// Opacity multiplier applied to every layer drawn in OnGUI, from 1 (opaque) to 0 (gone).
        /// </summary>
        float alpha;
        /// <summary>
        /// current is the image on top; previous is the image being crossfaded out and exists only
        /// while crossfadeStart is set.
        /// </summary>
        Texture2D current, previous;
        List<string> imageFiles = new List<string>();
        string currentFile;
        /// <summary>
        /// Real time at which Update next calls RotateImage.
        /// </summary>
        float nextRotateTime;
        /// <summary>
        /// Real time the running crossfade began, or -1 when none is running.
        /// </summary>
        float crossfadeStart = -1f;
        GameScenes targetScene;
        bool sceneReady;
        float readyTime;
        /// <summary>
        /// Real time of the GUI-ready event, or -1 before it arrives; the safety timeout counts
        /// from this value.
        /// </summary>
        float sceneLoadedTime;
        string currentTip;

        GUIStyle textStyle, shadowStyle, tipStyle, tipShadowStyle, headerStyle;
        Texture2D black;

        // ---- Música (vía MCI: MP3/WAV) ----
        [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
        static extern int mciSendString(string command, StringBuilder ret, int retLen, IntPtr callback);

        /// <summary>
        /// musicOpen means the MCI alias holds a track; musicPlaying means it is currently audible
        /// rather than paused.
        /// </summary>
        bool musicOpen;
        bool musicPlaying;
        /// <summary>
        /// Track length and the paused position, both in milliseconds; both stay 0 if the MCI
        /// status query fails.
        /// </summary>
        int musicLengthMs = 0;
        int lastPositionMs = 0;

        /// <summary>
        /// Passes the buffer's capacity as its length so MCI can write a reply string; a null
        /// buffer means no reply is wanted.
        /// </summary>
        static int Mci(string cmd, StringBuilder ret) { return mciSendString(cmd, ret, ret == null ? 0 : ret.Capacity, IntPtr.Zero); }

        /// <summary>
        /// Returns a numeric MCI status reply, or 0 when the command fails or the reply does not
        /// parse.
        /// </summary>
        static int MciInt(string cmd)
        {
            var sb = new StringBuilder(64);
            if (Mci(cmd, sb) != 0) return 0;
            int v;
            return int.TryParse(sb.ToString(), out v) ? v : 0;
        }

        /// <summary>
        /// Opens one random MP3 or WAV from PluginData/Music under the alias, once per session;
        /// after that the same track is only paused and resumed.
        /// </summary>
        bool OpenMusic()
        {
            if (musicOpen) return true;
            // MCI comes from winmm.dll, so anything other than the Windows player returns false
            // and stays silent.
            if (Application.platform != RuntimePlatform.WindowsPlayer) return false;
            string dir = Path.Combine(rootDir, "Music");
            if (!Directory.Exists(dir)) return false;

            var files = new List<string>();
            foreach (string f in Directory.GetFiles(dir))
            {
                string ext = Path.GetExtension(f).ToLowerInvariant();
                if (ext == ".mp3" || ext == ".wav") files.Add(f);
            }
            if (files.Count == 0) return false;

            // Backslashes are used so that the path handed to MCI is in Windows form.
            string track = files[rng.Next(files.Count)].Replace('/', '\\');
            // The "mpegvideo" device type is what lets MCI open MP3 as well as WAV.
            int err = Mci("open \"" + track + "\" type mpegvideo alias " + Alias, null);
            if (err != 0)
            {
                Debug.LogWarning("[CustomLoadingScreens] No se pudo abrir la música (MCI " + err + "): " + track);
                return false;
            }
            // Milliseconds must be set before the length query so that the length, positions and
            // "from" all share one unit.
            Mci("set " + Alias + " time format milliseconds", null);
            musicLengthMs = MciInt("status " + Alias + " length");
            musicOpen = true;
            Debug.Log("[CustomLoadingScreens] Música: " + Path.GetFileName(track) + " (" + (musicLengthMs / 1000) + " s)");
            return true;
        }

        /// <summary>
        /// Starts the track for a new loading screen, resuming where the last screen paused it.
        /// </summary>
        void StartMusic()
        {
            if (!playMusic) return;
            // Si la pantalla anterior aún se desvanecía, la música sigue sonando: vuelve a volumen completo.
            if (musicPlaying) { SetMusicVolume(1f); return; }
            if (!OpenMusic()) return;

            // Clamps the resume point to at least one second before the end, e.g. length 180000
            // and last 179500 give 179000. A length of 0 gives a start of 0.
            int from = Mathf.Clamp(StartPositionMs(musicLengthMs, lastPositionMs), 0, Mathf.Max(0, musicLengthMs - 1000));
            // Clears the volume cache so the next call always sends a setaudio command after an
            // open or resume.
            lastVolume = -1;
            SetMusicVolume(1f);
            // "repeat" loops the track for as long as the screen stays up.
            Mci("play " + Alias + " from " + from + " repeat", null);
            musicPlaying = true;
        }

        /// <summary>
        /// Stores the position before pausing so that StartMusic can continue from the same point
        /// next time.
        /// </summary>
        void StopMusic()
        {
            if (!musicPlaying) return;
            lastPositionMs = MciInt("status " + Alias + " position");
            Mci("pause " + Alias, null); // pause, no stop
            musicPlaying = false;
        }

        /// <summary>
        /// Last volume sent to MCI; it lets the per-frame fade skip a command when the rounded
        /// value has not changed.
        /// </summary>
        int lastVolume = -1;

        /// <summary>
        /// fade is the screen alpha during fade-out and 1 otherwise.
        /// </summary>
        void SetMusicVolume(float fade)
        {
            // MCI volume runs from 0 to 1000; e.g. musicVolume 0.6, master 1.0 and fade 0.5 give
            // 300.
            int v = Mathf.RoundToInt(1000f * Mathf.Clamp01(musicVolume * GameSettings.MASTER_VOLUME * fade));
            if (v == lastVolume) return;
            lastVolume = v;
            Mci("setaudio " + Alias + " volume to " + v, null);
        }

        /// <summary>
        /// Picks the resume point; it currently returns the saved position unchanged.
        /// </summary>
        int StartPositionMs(int lengthMs, int lastPositionMs)
        {
            return lastPositionMs;
        }

        /// <summary>
        /// Closing the alias releases the track held open by MCI for the whole session.
        /// </summary>
        void OnApplicationQuit()
        {
            if (musicOpen) Mci("close " + Alias, null);
            musicOpen = false;
        }

        /// <summary>
        /// Sets up the singleton, paths, settings, the 1×1 black texture and the event hooks. It
        /// then patches scene loading so that every LoadScene call passes through LoadScenePrefix.
        /// </summary>
        void Awake()
        {
            // A second copy destroys itself before registering anything, so only the first
            // instance handles events.
            if (Instance != null) { Destroy(gameObject); return; }
            Instance = this;
            DontDestroyOnLoad(gameObject);

            // Settings, tips, screens and music all live under this folder.
            rootDir = Path.Combine(KSPUtil.ApplicationRootPath, "GameData/CustomLoadingScreens/PluginData");
            screensDir = Path.Combine(rootDir, "Screens");
            LoadSettings();

            black = new Texture2D(1, 1);
            black.SetPixel(0, 0, Color.black);
            black.Apply();

            // Both handlers return at once unless a screen is waiting, so they cost nothing
            // outside scene loads.
            GameEvents.onLevelWasLoadedGUIReady.Add(OnGUIReady);
            GameEvents.onFlightReady.Add(OnFlightReady);

            try
            {
                var harmony = new Harmony("customloadingscreens");
                // Patches the LoadScene(GameScenes) overload only; if patching fails the error is
                // logged and no screen is ever shown.
                harmony.Patch(AccessTools.Method(typeof(HighLogic), "LoadScene", new Type[] { typeof(GameScenes) }),
                    prefix: new HarmonyMethod(typeof(LoadingScreenController), nameof(LoadScenePrefix)));
                Debug.Log("[CustomLoadingScreens] Listo. Imágenes en " + screensDir);
            }
            catch (Exception e)
            {
                Debug.LogError("[CustomLoadingScreens] No se pudo parchear HighLogic.LoadScene: " + e);
            }
        }

        /// <summary>
        /// Reads optional overrides from settings.cfg; a missing or unparsable file leaves the
        /// field defaults as they are.
        /// </summary>
        void LoadSettings()
        {
            string path = Path.Combine(rootDir, "settings.cfg");
            if (!File.Exists(path)) return;
            ConfigNode f = ConfigNode.Load(path);
            if (f == null) return;
            // Values can sit inside a CUSTOM_LOADING_SCREENS node or at the top level of the file.
            ConfigNode n = f.GetNode("CUSTOM_LOADING_SCREENS") ?? f;
            n.TryGetValue("fadeOutTime", ref fadeOutTime);
            n.TryGetValue("minDisplayTime", ref minDisplayTime);
            n.TryGetValue("flightExtraDelay", ref flightExtraDelay);
            n.TryGetValue("safetyTimeout", ref safetyTimeout);
            n.TryGetValue("showText", ref showText);
            n.TryGetValue("showTips", ref showTips);
            n.TryGetValue("loadingText", ref loadingText);
            n.TryGetValue("tipHeader", ref tipHeader);
            n.TryGetValue("language", ref language);
            n.TryGetValue("playMusic", ref playMusic);
            n.TryGetValue("musicVolume", ref musicVolume);
            n.TryGetValue("rotateInterval", ref rotateInterval);
            n.TryGetValue("rotateFadeTime", ref rotateFadeTime);
            n.TryGetValue("rotateTips", ref rotateTips);

            // Only "fit" (any case) turns cover off; any other non-empty value means cover mode.
            string mode = n.GetValue("scaleMode");
            if (!string.IsNullOrEmpty(mode)) cover = !mode.Trim().Equals("fit", StringComparison.OrdinalIgnoreCase);

            // Names may be split by commas, spaces or semicolons and are matched to GameScenes
            // without case. Unknown names are logged and skipped, and if none parse the set stays
            // empty.
            string sc = n.GetValue("scenes");
            if (!string.IsNullOrEmpty(sc))
            {
                scenes.Clear();
                foreach (string s in sc.Split(new char[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    try { scenes.Add((GameScenes)Enum.Parse(typeof(GameScenes), s.Trim(), true)); }
                    catch { Debug.LogWarning("[CustomLoadingScreens] Escena desconocida: " + s); }
                }
            }
        }

        // ---- Idioma ----

        // Idioma de KSP en minúsculas, p.ej. "es-es" (ignorando "auto").
        string ResolveLanguage()
        {
            // A configured language other than "auto" wins. Otherwise the game's language is used,
            // and "en-us" is the result if the Localizer gives nothing or throws.
            if (!string.IsNullOrEmpty(language) && !language.Equals("auto", StringComparison.OrdinalIgnoreCase))
                return language.Trim().ToLowerInvariant();
            try
            {
                string tag = Localizer.CurrentLanguage;
                if (!string.IsNullOrEmpty(tag)) return tag.ToLowerInvariant();
            }
            catch (Exception) { /* Localizer no inicializado todavía */ }
            return "en-us";
        }

        // Candidatos en orden de prioridad: "tips.es-es.cfg", "tips.es.cfg", "tips.en.cfg" y "tips.cfg".
        List<string> TipFileCandidates(string lang)
        {
            var c = new List<string>();
            // Underscores become dashes, so "es_ES" becomes "es-es".
            string l = (lang ?? "").Trim().ToLowerInvariant().Replace('_', '-');
            if (l.Length > 0) c.Add("tips." + l + ".cfg");
            int dash = l.IndexOf('-');
            // dash > 0 adds the base language only when a region follows a non-empty prefix.
            if (dash > 0) c.Add("tips." + l.Substring(0, dash) + ".cfg");
            c.Add("tips.en.cfg");
            c.Add("tips.cfg"); // formato antiguo
            var unique = new List<string>();
            // Removes repeats such as the second "tips.en.cfg" that "en-us" produces, keeping the
            // first position.
            foreach (string x in c) if (!unique.Contains(x)) unique.Add(x);
            return unique;
        }

        /// <summary>
        /// Uses the first candidate file that exists. The ANY section fills generalTips and each
        /// section named after a scene fills sceneTips.
        /// </summary>
        void LoadTips()
        {
            string lang = ResolveLanguage();
            string path = null;
            foreach (string name in TipFileCandidates(lang))
            {
                string p = Path.Combine(rootDir, name);
                if (File.Exists(p)) { path = p; break; }
            }

            // A missing file and a failed load both leave root null, so only the fallback tips
            // apply.
            ConfigNode file = path != null ? ConfigNode.Load(path) : null;
            // Tips can sit inside a KERBAL_TIPS node or at the file's top level.
            ConfigNode root = file?.GetNode("KERBAL_TIPS") ?? file;
            Debug.Log("[CustomLoadingScreens] Idioma: " + lang + " -> " +
                (path == null ? "(sin archivo)" : Path.GetFileName(path)));

            if (root != null)
            {
                root.TryGetValue("header", ref tipHeader);
                root.TryGetValue("loading", ref loadingText);
                foreach (ConfigNode sceneNode in root.GetNodes())
                {
                    string[] values = sceneNode.GetValues("tip");
                    // Each "tip" value of a section becomes one tip; the section name decides the
                    // pool it joins.
                    if (sceneNode.name.Equals("ANY", StringComparison.OrdinalIgnoreCase))
                    {
                        generalTips.AddRange(values);
                        continue;
                    }
                    try
                    {
                        // A section name that is not a GameScenes value throws and is logged, and
                        // its tips are dropped.
                        GameScenes scene = (GameScenes)Enum.Parse(typeof(GameScenes), sceneNode.name, true);
                        if (!sceneTips.ContainsKey(scene)) sceneTips[scene] = new List<string>();
                        sceneTips[scene].AddRange(values);
                    }
                    catch { Debug.LogWarning("[CustomLoadingScreens] Sección de tips desconocida: " + sceneNode.name); }
                }
            }

            // Fallback tips are used only when the file gave no tips at all.
            if (generalTips.Count == 0 && sceneTips.Count == 0)
                foreach (string t in fallbackTips) generalTips.Add(t.Replace("Consejo: ", ""));

            int total = generalTips.Count;
            foreach (var list in sceneTips.Values) total += list.Count;
            Debug.Log("[CustomLoadingScreens] " + total + " consejos cargados");
        }

        /// <summary>
        /// Returns a random tip for the scene, or null when both pools are empty.
        /// </summary>
        string PickTip(GameScenes scene)
        {
            var pool = new List<string>(generalTips);
            List<string> specific;
            // Adding the scene list twice doubles its weight; e.g. 10 general and 5 scene tips
            // give a pool of 20, half of them scene tips.
            if (sceneTips.TryGetValue(scene, out specific)) { pool.AddRange(specific); pool.AddRange(specific); }
            if (pool.Count == 0) return null;
            string t = pool[rng.Next(pool.Count)];
            // Re-draws up to five times to avoid showing the last tip again; a single-tip pool
            // skips this.
            for (int i = 0; i < 5 && t == lastTip && pool.Count > 1; i++) t = pool[rng.Next(pool.Count)];
            lastTip = t;
            return t;
        }

        /// <summary>
        /// Returns true in every case so that the game's own LoadScene always runs; an exception
        /// here only logs.
        /// </summary>
        public static bool LoadScenePrefix(object[] __args)
        {
            LoadingScreenController c = Instance;
            if (c == null) return true;
            try
            {
                GameScenes next = (GameScenes)__args[0];
                // A load requested while a screen already waits only updates the target scene and
                // keeps the current screen.
                if (c.state == State.WaitingForScene) { c.targetScene = next; return true; }
                if (c.ShouldShow(next)) c.Show(next);
            }
            catch (Exception e)
            {
                Debug.LogError("[CustomLoadingScreens] Error al mostrar la pantalla: " + e);
            }
            return true;
        }

        /// <summary>
        /// Also loads the chosen image, so a true result leaves current ready to draw.
        /// </summary>
        bool ShouldShow(GameScenes scene)
        {
            GameScenes current = HighLogic.LoadedScene;
            // Scene changes out of the startup loading scenes get no screen.
            if (current == GameScenes.LOADINGBUFFER || current == GameScenes.LOADING) return false;
            if (!scenes.Contains(scene)) return false;
            return PickImage(scene);
        }

        /// <summary>
        /// Looks in Screens/&lt;SCENE&gt; first and falls back to Screens itself; returns false
        /// when neither has an image or the chosen one fails to load.
        /// </summary>
        bool PickImage(GameScenes scene)
        {
            var files = new List<string>();
            AddImages(Path.Combine(screensDir, scene.ToString()), files);
            if (files.Count == 0) AddImages(screensDir, files);
            if (files.Count == 0) return false;

            string file = files[rng.Next(files.Count)];
            Texture2D tex = LoadTexture(file);
            if (tex == null) return false;

            // Any crossfade from a former screen is ended and both old textures are freed before
            // the new one is kept.
            ClearPrevious();
            if (current != null) Destroy(current);
            current = tex;
            currentFile = file;
            imageFiles = files;
            // Restarts the rotation timer so the first image gets a full interval.
            nextRotateTime = Time.realtimeSinceStartup + rotateInterval;
            return true;
        }

        /// <summary>
        /// Returns a clamped, bilinear texture, or null on a read or decode error; the 2×2 size is
        /// replaced by the image's own size.
        /// </summary>
        static Texture2D LoadTexture(string file)
        {
            try
            {
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                // A failed decode frees the temporary texture so it is not left behind.
                if (!tex.LoadImage(File.ReadAllBytes(file))) { Destroy(tex); return null; }
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.filterMode = FilterMode.Bilinear;
                return tex;
            }
            catch (Exception e) { Debug.LogError("[CustomLoadingScreens] Error cargando " + file + ": " + e.Message); return null; }
        }

        // Cambio de imagen mientras la pantalla sigue visible: la anterior se desvanece
        // y la nueva se superpone encima del mismo fondo negro.
        void RotateImage()
        {
            // Rescheduled first so that a single image or a failed load is not retried on every
            // frame.
            nextRotateTime = Time.realtimeSinceStartup + rotateInterval;
            if (imageFiles.Count < 2) return;
            // The loop picks until it finds a different path, which needs at least two entries
            // (checked above).
            string file = currentFile;
            while (file == currentFile) file = imageFiles[rng.Next(imageFiles.Count)];
            Texture2D tex = LoadTexture(file);
            // If loading fails, the current image and tip stay as they are.
            if (tex == null) return;

            ClearPrevious();
            // The old image becomes the fading layer and OnGUI blends the two from crossfadeStart.
            previous = current;
            current = tex;
            currentFile = file;
            crossfadeStart = Time.realtimeSinceStartup;
            // The tip changes only when an image actually changes.
            if (showTips && rotateTips) currentTip = PickTip(targetScene);
        }

        /// <summary>
        /// Frees the fading image and marks the crossfade as over.
        /// </summary>
        void ClearPrevious()
        {
            if (previous != null) Destroy(previous);
            previous = null;
            crossfadeStart = -1f;
        }

        /// <summary>
        /// Adds .png, .jpg and .jpeg files from dir; a missing folder adds nothing.
        /// </summary>
        static void AddImages(string dir, List<string> files)
        {
            if (!Directory.Exists(dir)) return;
            foreach (string f in Directory.GetFiles(dir))
            {
                string ext = Path.GetExtension(f).ToLowerInvariant();
                if (ext == ".png" || ext == ".jpg" || ext == ".jpeg") files.Add(f);
            }
        }

        /// <summary>
        /// Expects PickImage to have just set current. It resets readiness, picks a tip, starts
        /// music and puts the screen fully opaque into WaitingForScene.
        /// </summary>
        void Show(GameScenes scene)
        {
            targetScene = scene;
            sceneReady = false;
            sceneLoadedTime = -1f;
            if (!tipsLoaded) { tipsLoaded = true; LoadTips(); }   // perezoso: al primer uso, ya con el idioma del juego resuelto
            currentTip = showTips ? PickTip(scene) : null;
            Debug.Log("[CustomLoadingScreens] Mostrando pantalla: " + HighLogic.LoadedScene + " -> " + scene);
            // Music starts here rather than when the image is chosen, so it plays only when a
            // screen is shown.
            StartMusic();
            alpha = 1f;
            state = State.WaitingForScene;
        }

        /// <summary>
        /// Records when the scene's GUI became ready. For scenes other than flight this also starts
        /// the hold.
        /// </summary>
        void OnGUIReady(GameScenes scene)
        {
            if (state != State.WaitingForScene) return;
            sceneLoadedTime = Time.realtimeSinceStartup;
            if (scene == GameScenes.FLIGHT) return;   // en vuelo el onFlightReady aporta el retardo extra
            MarkReady(0f);
        }

        /// <summary>
        /// In flight the hold starts only on this event, with the longer flight delay.
        /// </summary>
        void OnFlightReady()
        {
            if (state != State.WaitingForScene) return;
            MarkReady(flightExtraDelay);
        }

        /// <summary>
        /// Whichever is larger wins; e.g. flight with 1.5 and 1.0 holds 1.5 s, other scenes hold
        /// 1.0 s.
        /// </summary>
        void MarkReady(float extra)
        {
            sceneReady = true;
            readyTime = Time.realtimeSinceStartup + Mathf.Max(extra, minDisplayTime);
            state = State.Holding;
        }

        /// <summary>
        /// Uses real time throughout, so the screen behaves the same when the game's time scale
        /// changes.
        /// </summary>
        void Update()
        {
            // Caps the step at 0.05 s so that a long load frame cannot skip most of the fade; with
            // a 0.6 s fade at most about 8% is removed per frame.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);

            // Terminado el fundido, se libera la anterior.
            if (crossfadeStart >= 0f && Time.realtimeSinceStartup - crossfadeStart >= rotateFadeTime) ClearPrevious();

            // Images rotate only while waiting or holding, never during the final fade, and a
            // rotateInterval of 0 or less turns rotation off.
            if (rotateInterval > 0f && (state == State.WaitingForScene || state == State.Holding)
                && Time.realtimeSinceStartup >= nextRotateTime) RotateImage();

            switch (state)
            {
                case State.WaitingForScene:
                    alpha = 1f;
                    // The timeout runs only after the GUI-ready event has set sceneLoadedTime, so
                    // a slow load does not cut the screen short.
                    if (sceneLoadedTime > 0f && Time.realtimeSinceStartup - sceneLoadedTime > safetyTimeout) MarkReady(0f);
                    break;
                case State.Holding:
                    alpha = 1f;
                    // The fade starts only once readyTime from MarkReady has passed.
                    if (sceneReady && Time.realtimeSinceStartup >= readyTime) state = State.FadingOut;
                    break;
                case State.FadingOut:
                    // A fadeOutTime of zero or less hides the screen on the next frame.
                    alpha = fadeOutTime <= 0f ? 0f : alpha - dt / fadeOutTime;
                    if (musicPlaying) SetMusicVolume(Mathf.Max(alpha, 0f));   // se funde sólo mientras se desvanece la pantalla
                    // At zero the music is paused for later resume and both textures are freed.
                    if (alpha <= 0f)
                    {
                        alpha = 0f;
                        state = State.Hidden;
                        StopMusic();
                        ClearPrevious();
                        if (current != null) { Destroy(current); current = null; }
                    }
                    break;
            }
        }

        /// <summary>
        /// Draws in order the black backdrop, the previous and current images, the tip band with
        /// header and tip, then the animated loading text, all scaled by alpha.
        /// </summary>
        void OnGUI()
        {
            if (state == State.Hidden || current == null) return;
            // Drawing only on Repaint keeps the layout events from drawing the same layers twice.
            if (Event.current.type != EventType.Repaint) return;

            // A very low depth puts this GUI in front of other OnGUI drawing.
            GUI.depth = -10000;
            Color prev = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, alpha);

            var area = new Rect(0, 0, Screen.width, Screen.height);
            // The opaque black layer hides the scene behind letterbox bars in fit mode.
            GUI.DrawTexture(area, black);

            ScaleMode mode = cover ? ScaleMode.ScaleAndCrop : ScaleMode.ScaleToFit;
            float crossfade = 1f;
            if (previous != null && crossfadeStart >= 0f)
            {
                // La anterior se queda debajo y desaparece: así siempre se ve una imagen correcta
                // aunque la nueva sea más pequeña que la pantalla.
                crossfade = rotateFadeTime <= 0 ? 1f :
                    Mathf.Clamp01((Time.realtimeSinceStartup - crossfadeStart) / rotateFadeTime);
                // In cover mode the previous image stays opaque because the new one covers the
                // whole screen. In fit mode it fades out as the new one fades in so that its edges
                // do not show.
                GUI.color = new Color(1f, 1f, 1f, alpha * (cover ? 1f : 1f - crossfade));
                GUI.DrawTexture(area, previous, mode, true);
            }
            // crossfade is elapsed over rotateFadeTime, e.g. 0.3 s of 0.6 s gives 0.5, and it is 1
            // when no crossfade is running.
            GUI.color = new Color(1f, 1f, 1f, alpha * crossfade);
            GUI.DrawTexture(area, current, mode, true);

            GUI.color = new Color(1f, 1f, 1f, alpha);

            if (showText || showTips)
            {
                // Styles are built once, on the first draw, because GUI.skin is only available
                // inside OnGUI. Their font sizes keep the screen height of that first draw, e.g.
                // 36, 24 and 18 at 1080 pixels.
                if (textStyle == null)
                {
                    textStyle = new GUIStyle(GUI.skin.label);
                    textStyle.fontSize = Mathf.Max(18, Screen.height / 30);
                    textStyle.fontStyle = FontStyle.Bold;
                    textStyle.alignment = TextAnchor.LowerRight;
                    textStyle.normal.textColor = Color.white;

                    shadowStyle = new GUIStyle(textStyle);
                    shadowStyle.normal.textColor = new Color(0f, 0f, 0f, 0.8f);

                    tipStyle = new GUIStyle(textStyle);
                    tipStyle.fontSize = Mathf.Max(14, Screen.height / 45);
                    tipStyle.alignment = TextAnchor.LowerLeft;
                    tipStyle.wordWrap = true;

                    tipShadowStyle = new GUIStyle(tipStyle);
                    tipShadowStyle.normal.textColor = new Color(0f, 0f, 0f, 0.8f);

                    // Set after both tip styles were copied from the bold text style, so that both
                    // are normal weight.
                    tipStyle.fontStyle = FontStyle.Normal;
                    tipShadowStyle.fontStyle = FontStyle.Normal;

                    headerStyle = new GUIStyle(tipStyle);
                    headerStyle.fontSize = Mathf.Max(12, Screen.height / 60);
                    headerStyle.fontStyle = FontStyle.Bold;
                    headerStyle.wordWrap = false;
                    headerStyle.normal.textColor = new Color(1f, 0.78f, 0.2f);
                }

                // e.g. 43.2 pixels at a height of 1080.
                float margin = Screen.height / 25f;
                bool hasTip = showTips && !string.IsNullOrEmpty(currentTip);

                if (hasTip)
                {
                    float w = Screen.width * 0.62f;
                    float tipH = tipStyle.CalcHeight(new GUIContent(currentTip), w);
                    float headerH = headerStyle.CalcHeight(new GUIContent(tipHeader), w);
                    // The band at 60% black spans the full width and is high enough for the
                    // header, the wrapped tip and the margins.
                    float blockH = tipH + headerH + margin * 1.6f;
                    GUI.color = new Color(1f, 1f, 1f, alpha * 0.6f);
                    GUI.DrawTexture(new Rect(0, Screen.height - blockH, Screen.width, blockH), black);
                    GUI.color = new Color(1f, 1f, 1f, alpha);

                    // The tip sits one margin above the bottom and the header goes 4 pixels above
                    // it, both in a column 62% of the screen wide.
                    float tipY = Screen.height - margin - tipH;
                    GUI.Label(new Rect(margin, tipY - headerH - 4, w, headerH), tipHeader, headerStyle);

                    var tipArea = new Rect(margin, tipY, w, tipH);
                    GUI.Label(new Rect(tipArea.x + 2f, tipArea.y + 2f, w, tipH), currentTip, tipShadowStyle);
                    GUI.Label(tipArea, currentTip, tipStyle);
                }

                if (showText)
                {
                    // Cycles 0 to 3 dots, changing every half second; e.g. at 3.7 s it shows 3.
                    int dots = (int)(Time.realtimeSinceStartup * 2f) % 4;
                    // Padding to three characters keeps the right-aligned text from shifting as
                    // the dots change.
                    string t = loadingText + new string('.', dots).PadRight(3);
                    var textArea = new Rect(0, 0, Screen.width - margin, Screen.height - margin);
                    GUI.Label(new Rect(textArea.x + 2f, textArea.y + 2f, textArea.width, textArea.height), t, shadowStyle);
                    GUI.Label(textArea, t, textStyle);
                }
            }

            GUI.color = prev;
        }

        /// <summary>
        /// Only the registered instance removes the handlers, since a duplicate destroyed in Awake
        /// never added any.
        /// </summary>
        void OnDestroy()
        {
            if (Instance != this) return;
            GameEvents.onLevelWasLoadedGUIReady.Remove(OnGUIReady);
            GameEvents.onFlightReady.Remove(OnFlightReady);
        }
    }
}
