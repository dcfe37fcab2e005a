/*
 * Drives the main window of a local speech-to-text tool: it keeps a list of media files, runs them
 * one at a time through TranscriptionEngine, shows live and final text, and saves, exports or
 * copies the result. Settings and the UI language are read from per-user application data before
 * the XAML loads, and UI strings come from the TR table by language column. One run at a time is
 * coordinated through _busy and _cts. _loading and _showingText stop event handlers from reacting
 * to changes the code makes itself. Closing during a run cancels it, and the window closes once
 * the run's finally block has finished.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;

namespace SpeechTranscriberWPF;

public partial class MainWindow : Window
{
    /// <summary>
    /// Shown in the footer as "v" plus this value, and compared as a System.Version against the
    /// published version in CheckForUpdateAsync.
    /// </summary>
    internal const string AppVersion = "1.0.0";

    /// <summary>
    /// Chooses which theme dictionary ApplyTheme merges; it is flipped by the theme button and
    /// saved under the "dark" key.
    /// </summary>
    private bool _isDark;
    /// <summary>
    /// UI language code; it must be one of UiLangs, because its position picks the column in each
    /// TR array.
    /// </summary>
    private string _lang = "sk";
    private bool _translate;
    private bool _autoSave;
    private bool _saveTxt = true;
    private bool _saveSrt;
    private bool _saveVtt;
    private bool _timestamps;
    /// <summary>
    /// The combo box index and this enum value are converted into each other directly, so the order
    /// of ModelInfo.All must follow the enum values.
    /// </summary>
    private ModelKind _model = ModelKind.Base;
    /// <summary>
    /// Either "auto" or a code from SpeechLangs; LoadSettings replaces any other saved value with
    /// "auto".
    /// </summary>
    private string _speechLang = "auto";
    /// <summary>
    /// Exists only while a run is active; the Stop button and Window_Closing cancel through it, and
    /// RunAsync's finally sets it back to null.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// True from the moment RunAsync starts processing until its finally block runs; it disables
    /// the options, turns the main button into Stop and blocks removal of the working file.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Set while ApplyLanguage refills combos and checkboxes, so the selection and check handlers
    /// skip those programmatic changes instead of saving half-updated state.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Set when the user closes the window during a run; RunAsync's finally then calls Close again
    /// once the work has stopped.
    /// </summary>
    private bool _closeAfterStop;
    /// <summary>
    /// Set while the code writes into txtOutput, so TxtOutput_TextChanged does not record the new
    /// text as a user edit.
    /// </summary>
    private bool _showingText;
    /// <summary>
    /// The file whose text txtOutput currently shows; it can differ from the file being
    /// transcribed.
    /// </summary>
    private FileItem? _current;
    private readonly ObservableCollection<FileItem> _files = new();

    /// <summary>
    /// The update check appends "version.json" to this address, and the banner's download link
    /// opens the address itself.
    /// </summary>
    private const string WebUrl = "https://app.maker.example/";

    /// <summary>
    /// Per-user application data folder that holds both settings files; callers create it before
    /// writing.
    /// </summary>
    private static string Root => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SpeechTranscriber");
    private static string SettingsPath => Path.Combine(Root, "settings.dat");
    /// <summary>
    /// The UI language is kept in its own file, apart from the other settings, and is saved as soon
    /// as a language button is clicked.
    /// </summary>
    private static string LangPath => Path.Combine(Root, "lang.dat");

    internal bool Busy => _busy;
    internal IReadOnlyList<FileItem> Files => _files;

    /// <summary>
    /// The order here sets the column order of every TR array, so a new UI language needs a
    /// matching fourth-or-later entry in each of them.
    /// </summary>
    private static readonly string[] UiLangs = { "sk", "en", "cz", "de" };

    /// <summary>
    /// The speech-language combo lists these in this order after a leading "auto" entry, so combo
    /// index i stands for SpeechLangs[i - 1].
    /// </summary>
    internal static readonly (string code, string name)[] SpeechLangs =
    {
        ("sk", "Slovenčina"), ("cs", "Čeština"), ("en", "English"), ("de", "Deutsch"), ("hu", "Magyar"),
        ("pl", "Polski"), ("uk", "Українська"), ("ru", "Русский"), ("es", "Español"), ("fr", "Français"),
        ("it", "Italiano"), ("pt", "Português"), ("nl", "Nederlands"), ("hr", "Hrvatski"), ("sl", "Slovenščina"),
        ("sr", "Srpski"), ("ro", "Română"), ("bg", "Български"), ("sv", "Svenska"), ("da", "Dansk"),
        ("no", "Norsk"), ("fi", "Suomi"), ("el", "Ελληνικά"), ("tr", "Türkçe"), ("ar", "العربية"),
        ("he", "עברית"), ("hi", "हिन्दी"), ("ja", "日本語"), ("ko", "한국어"), ("zh", "中文"), ("vi", "Tiếng Việt")
    };

    /// <summary>
    /// A single shared client for the update check; the 10-second timeout keeps a slow network from
    /// leaving that task waiting for long.
    /// </summary>
    private static readonly HttpClient UpdateHttp = new() { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>
    /// Maps each UI string key to its translations, ordered like UiLangs; entries ending in _fmt or
    /// holding {0} placeholders are used through F with string.Format.
    /// </summary>
    internal static readonly Dictionary<string, string[]> TR = new()
    {
        ["subtitle"] = new[] { "Prepis reči na text priamo v počítači — bez cloudu", "Speech to text on your PC — no cloud", "Přepis řeči na text přímo v počítači — bez cloudu", "Sprache zu Text direkt auf dem PC — ohne Cloud" },
        ["files"] = new[] { "SÚBORY", "FILES", "SOUBORY", "DATEIEN" },
        ["add_files"] = new[] { "+ Pridať súbory", "+ Add files", "+ Přidat soubory", "+ Dateien hinzufügen" },
        ["clear_files"] = new[] { "Vyprázdniť", "Clear", "Vyprázdnit", "Leeren" },
        ["drop_hint"] = new[] { "Pretiahnite sem zvukové alebo video súbory\nMP3, WAV, M4A, FLAC, OGG, MP4, MOV, MKV…", "Drop audio or video files here\nMP3, WAV, M4A, FLAC, OGG, MP4, MOV, MKV…", "Přetáhněte sem zvukové nebo video soubory\nMP3, WAV, M4A, FLAC, OGG, MP4, MOV, MKV…", "Audio- oder Videodateien hierher ziehen\nMP3, WAV, M4A, FLAC, OGG, MP4, MOV, MKV…" },
        ["file_filter"] = new[] { "Zvuk a video", "Audio and video", "Zvuk a video", "Audio und Video" },
        ["all_files"] = new[] { "Všetky súbory", "All files", "Všechny soubory", "Alle Dateien" },
        ["skipped_fmt"] = new[] { "Preskočené (nepodporovaný typ): {0}", "Skipped (unsupported type): {0}", "Přeskočeno (nepodporovaný typ): {0}", "Übersprungen (nicht unterstützt): {0}" },
        ["tip_remove"] = new[] { "Odstrániť zo zoznamu", "Remove from list", "Odebrat ze seznamu", "Aus der Liste entfernen" },
        ["model_label"] = new[] { "Model", "Model", "Model", "Modell" },
        ["model_Tiny"] = new[] { "Tiny — najrýchlejší, 78 MB", "Tiny — fastest, 78 MB", "Tiny — nejrychlejší, 78 MB", "Tiny — am schnellsten, 78 MB" },
        ["model_Base"] = new[] { "Base — rýchly, 148 MB", "Base — fast, 148 MB", "Base — rychlý, 148 MB", "Base — schnell, 148 MB" },
        ["model_Small"] = new[] { "Small — presnejší, 488 MB", "Small — more accurate, 488 MB", "Small — přesnější, 488 MB", "Small — genauer, 488 MB" },
        ["model_Turbo"] = new[] { "Turbo — najpresnejší, 574 MB", "Turbo — most accurate, 574 MB", "Turbo — nejpřesnější, 574 MB", "Turbo — am genauesten, 574 MB" },
        ["model_ready"] = new[] { "✓ Stiahnutý — funguje offline", "✓ Downloaded — works offline", "✓ Stažený — funguje offline", "✓ Heruntergeladen — funktioniert offline" },
        ["model_missing"] = new[] { "Stiahne sa raz pri prvom prepise ({0})", "Downloads once on first use ({0})", "Stáhne se jednou při prvním přepisu ({0})", "Wird einmalig beim ersten Mal geladen ({0})" },
        ["model_hint_sk"] = new[] { "Pre slovenčinu a češtinu odporúčame Small alebo Turbo.", "For Slovak, Czech and other smaller languages use Small or Turbo.", "Pro češtinu a slovenštinu doporučujeme Small nebo Turbo.", "Für Slowakisch, Tschechisch u. ä. Small oder Turbo verwenden." },
        ["model_delete"] = new[] { "Odstrániť", "Delete", "Odstranit", "Löschen" },
        ["model_delete_confirm"] = new[] { "Odstrániť stiahnutý model {0} ({1})?\nPri ďalšom použití sa stiahne znova.", "Delete the downloaded model {0} ({1})?\nIt will be downloaded again when needed.", "Odstranit stažený model {0} ({1})?\nPři dalším použití se stáhne znovu.", "Heruntergeladenes Modell {0} ({1}) löschen?\nEs wird bei Bedarf erneut geladen." },
        ["lang_label"] = new[] { "Jazyk reči", "Spoken language", "Jazyk řeči", "Gesprochene Sprache" },
        ["lang_auto"] = new[] { "Rozpoznať automaticky", "Detect automatically", "Rozpoznat automaticky", "Automatisch erkennen" },
        ["opt_translate"] = new[] { "Preložiť do angličtiny", "Translate into English", "Přeložit do angličtiny", "Ins Englische übersetzen" },
        ["tip_translate"] = new[] { "Namiesto prepisu v pôvodnom jazyku napíše anglický preklad", "Writes an English translation instead of the original language", "Místo přepisu v původním jazyce napíše anglický překlad", "Schreibt eine englische Übersetzung statt der Originalsprache" },
        ["opt_autosave"] = new[] { "Uložiť vedľa súboru:", "Save next to the file:", "Uložit vedle souboru:", "Neben der Datei speichern:" },
        ["tip_autosave"] = new[] { "Po prepise uloží výsledok do priečinka pôvodného súboru (napr. rozhovor.txt)", "After transcribing, saves the result in the original file's folder (e.g. interview.txt)", "Po přepisu uloží výsledek do složky původního souboru (např. rozhovor.txt)", "Speichert das Ergebnis im Ordner der Originaldatei (z. B. interview.txt)" },
        ["transcribe"] = new[] { "Prepísať", "Transcribe", "Přepsat", "Transkribieren" },
        ["transcribe_n"] = new[] { "Prepísať ({0})", "Transcribe ({0})", "Přepsat ({0})", "Transkribieren ({0})" },
        ["transcribe_again"] = new[] { "Prepísať znova", "Transcribe again", "Přepsat znovu", "Erneut transkribieren" },
        ["stop"] = new[] { "Zastaviť", "Stop", "Zastavit", "Stoppen" },
        ["st_ready"] = new[] { "Pridajte súbor a kliknite na Prepísať.", "Add a file and click Transcribe.", "Přidejte soubor a klikněte na Přepsat.", "Datei hinzufügen und auf Transkribieren klicken." },
        ["st_downloading"] = new[] { "Sťahujem model {0}: {1} z {2} — jednorazovo, potom offline", "Downloading model {0}: {1} of {2} — one time, then offline", "Stahuji model {0}: {1} z {2} — jednorázově, pak offline", "Lade Modell {0}: {1} von {2} — einmalig, danach offline" },
        ["st_converting"] = new[] { "{0}: pripravujem zvuk…", "{0}: preparing audio…", "{0}: připravuji zvuk…", "{0}: Audio wird vorbereitet…" },
        ["st_loading_model"] = new[] { "{0}: načítavam model…", "{0}: loading model…", "{0}: načítám model…", "{0}: Modell wird geladen…" },
        ["st_transcribing"] = new[] { "{0}: prepisujem… {1} %", "{0}: transcribing… {1} %", "{0}: přepisuji… {1} %", "{0}: transkribiere… {1} %" },
        ["st_batch"] = new[] { "Súbor {0} z {1}", "File {0} of {1}", "Soubor {0} z {1}", "Datei {0} von {1}" },
        ["eta"] = new[] { "zostáva asi {0}", "about {0} left", "zbývá asi {0}", "noch etwa {0}" },
        ["st_done_one"] = new[] { "Hotovo — {0} úsekov, {1}", "Done — {0} segments, {1}", "Hotovo — {0} úseků, {1}", "Fertig — {0} Abschnitte, {1}" },
        ["st_done_many"] = new[] { "Hotovo — prepísané {0} z {1} súborov", "Done — {0} of {1} files transcribed", "Hotovo — přepsáno {0} z {1} souborů", "Fertig — {0} von {1} Dateien transkribiert" },
        ["st_saved_next"] = new[] { " · uložené vedľa súborov", " · saved next to the files", " · uloženo vedle souborů", " · neben den Dateien gespeichert" },
        ["st_stopped"] = new[] { "Zastavené", "Stopped", "Zastaveno", "Gestoppt" },
        ["detected"] = new[] { "jazyk: {0}", "language: {0}", "jazyk: {0}", "Sprache: {0}" },
        ["took"] = new[] { "trvalo {0}", "took {0}", "trvalo {0}", "dauerte {0}" },
        ["item_waiting"] = new[] { "Čaká", "Waiting", "Čeká", "Wartet" },
        ["item_done"] = new[] { "✓ {0} úsekov · {1}", "✓ {0} segments · {1}", "✓ {0} úseků · {1}", "✓ {0} Abschnitte · {1}" },
        ["item_empty"] = new[] { "Žiadna reč nebola rozpoznaná", "No speech recognised", "Žádná řeč nebyla rozpoznána", "Keine Sprache erkannt" },
        ["item_stopped"] = new[] { "Zastavené", "Stopped", "Zastaveno", "Gestoppt" },
        ["err_no_audio"] = new[] { "Súbor neobsahuje zvukovú stopu", "The file has no audio track", "Soubor neobsahuje zvukovou stopu", "Die Datei hat keine Tonspur" },
        ["err_missing"] = new[] { "Súbor už neexistuje", "The file no longer exists", "Soubor už neexistuje", "Die Datei existiert nicht mehr" },
        ["err_decode"] = new[] { "Súbor sa nedá prečítať: {0}", "Cannot read the file: {0}", "Soubor nelze přečíst: {0}", "Datei kann nicht gelesen werden: {0}" },
        ["err_ffmpeg"] = new[] { "Chýba ffmpeg.exe — preinštalujte appku", "ffmpeg.exe is missing — please reinstall the app", "Chybí ffmpeg.exe — přeinstalujte aplikaci", "ffmpeg.exe fehlt — bitte die App neu installieren" },
        ["err_download"] = new[] { "Model sa nepodarilo stiahnuť — skontrolujte pripojenie a skúste znova ({0})", "Could not download the model — check your connection and try again ({0})", "Model se nepodařilo stáhnout — zkontrolujte připojení a zkuste znovu ({0})", "Modell konnte nicht geladen werden — Verbindung prüfen und erneut versuchen ({0})" },
        ["err_download_bad"] = new[] { "Stiahnutý model je poškodený — skúste to znova", "The downloaded model is damaged — please try again", "Stažený model je poškozený — zkuste to znovu", "Das geladene Modell ist beschädigt — bitte erneut versuchen" },
        ["err_disk"] = new[] { "Na disku nie je dosť miesta pre model (treba {0})", "Not enough disk space for the model (needs {0})", "Na disku není dost místa pro model (je třeba {0})", "Nicht genug Speicherplatz für das Modell (benötigt {0})" },
        ["err_model"] = new[] { "Model sa nepodarilo načítať: {0}", "Could not load the model: {0}", "Model se nepodařilo načíst: {0}", "Modell konnte nicht geladen werden: {0}" },
        ["err_save"] = new[] { "Nepodarilo sa uložiť: {0}", "Could not save: {0}", "Nepodařilo se uložit: {0}", "Speichern fehlgeschlagen: {0}" },
        ["err_generic"] = new[] { "Chyba: {0}", "Error: {0}", "Chyba: {0}", "Fehler: {0}" },
        ["output"] = new[] { "PREPIS", "TRANSCRIPT", "PŘEPIS", "TRANSKRIPT" },
        ["opt_timestamps"] = new[] { "Časové značky", "Timestamps", "Časové značky", "Zeitmarken" },
        ["copy"] = new[] { "Kopírovať", "Copy", "Kopírovat", "Kopieren" },
        ["copied"] = new[] { "Skopírované do schránky", "Copied to clipboard", "Zkopírováno do schránky", "In die Zwischenablage kopiert" },
        ["tip_txt"] = new[] { "Uložiť ako text (aj s vašimi úpravami)", "Save as text (including your edits)", "Uložit jako text (i s vašimi úpravami)", "Als Text speichern (mit Ihren Änderungen)" },
        ["tip_srt"] = new[] { "Uložiť titulky SRT (pre prehrávače a YouTube)", "Save SRT subtitles (players, YouTube)", "Uložit titulky SRT (pro přehrávače a YouTube)", "SRT-Untertitel speichern (Player, YouTube)" },
        ["tip_vtt"] = new[] { "Uložiť titulky WebVTT (pre web)", "Save WebVTT subtitles (web)", "Uložit titulky WebVTT (pro web)", "WebVTT-Untertitel speichern (Web)" },
        ["saved_to"] = new[] { "Uložené: {0}", "Saved: {0}", "Uloženo: {0}", "Gespeichert: {0}" },
        ["output_empty"] = new[] { "Tu sa zobrazí prepis. Text môžete upraviť — export do .txt a Kopírovať použijú vašu verziu.", "The transcript appears here. You can edit it — .txt export and Copy use your version.", "Zde se zobrazí přepis. Text můžete upravit — export do .txt a Kopírovat použijí vaši verzi.", "Hier erscheint das Transkript. Sie können es bearbeiten — .txt-Export und Kopieren nutzen Ihre Version." },
        ["edited"] = new[] { "upravené", "edited", "upraveno", "bearbeitet" },
        ["close_busy"] = new[] { "Prepis ešte beží. Zastaviť ho a zavrieť appku?", "Transcription is still running. Stop it and close the app?", "Přepis ještě běží. Zastavit jej a zavřít aplikaci?", "Die Transkription läuft noch. Abbrechen und App schließen?" },
        ["update_msg"] = new[] { "↑ Dostupná nová verzia v{0}  —", "↑ New version v{0} available  —", "↑ Dostupná nová verze v{0}  —", "↑ Neue Version v{0} verfügbar  —" },
        ["update_download"] = new[] { "Stiahnuť ↗", "Download ↗", "Stáhnout ↗", "Herunterladen ↗" },
        ["donate"] = new[] { "♥  Podporte vývoj", "♥  Support development", "♥  Podpořte vývoj", "♥  Entwicklung unterstützen" },
    };

    /// <summary>
    /// Settings are loaded and the theme dictionary merged before InitializeComponent, so the
    /// resources the XAML looks up at load time come from the chosen theme.
    /// </summary>
    public MainWindow()
    {
        // Must run first: ApplyTheme reads _isDark, and ApplyLanguage reads every option it sets.
        LoadSettings();
        ApplyTheme();
        InitializeComponent();
        lstFiles.ItemsSource = _files;
        // Any add, remove or clear updates the drop hint, the list visibility and the button
        // states.
        _files.CollectionChanged += (_, _) => UpdateFilesUi();
        ApplyLanguage();
        // Started and not awaited; it finishes on the UI thread and shows the banner only if a
        // newer version is found.
        _ = CheckForUpdateAsync();
        ShowItem(null);
        // Clears temporary WAV files left behind by runs that never reached their cleanup.
        CleanStaleTemp();
    }

    /// <summary>
    /// Deletes temp files matching the name pattern TranscribeOneAsync uses if they were last
    /// written more than 30 minutes ago; newer ones are left alone in case a run is still using
    /// them.
    /// </summary>
    private static void CleanStaleTemp()
    {
        try
        {
            // Each delete fails on its own without stopping the loop, and a failure to list the
            // temp folder is ignored as well.
            foreach (var f in Directory.EnumerateFiles(Path.GetTempPath(), "speechtranscriber_*.wav"))
                if (File.GetLastWriteTimeUtc(f) < DateTime.UtcNow.AddMinutes(-30))
                    try { File.Delete(f); } catch { }
        }
        catch { }
    }

    // ---- jazyk UI

    private int LangIndex => Math.Max(0, Array.IndexOf(UiLangs, _lang));

    /// <summary>
    /// Returns the key itself when it has no entry, so a missing translation shows up as the raw
    /// key instead of throwing; an unknown _lang gives LangIndex 0, the first column.
    /// </summary>
    internal string T(string key) => TR.TryGetValue(key, out var v) ? v[LangIndex] : key;

    /// <summary>
    /// The key's text is used as the format string; for example F("st_batch", 2, 5) in English
    /// gives "File 2 of 5".
    /// </summary>
    internal string F(string key, params object[] a) => string.Format(T(key), a);

    // Status ako kľúč, aby sa vedel zmeniť jazyk
    private string _statusKey = "st_ready";
    /// <summary>
    /// Holds the arguments of the last SetStatus call so ApplyLanguage can format the same message
    /// again in the new language; text written straight into lblStatus is not recorded here.
    /// </summary>
    private object[] _statusArgs = Array.Empty<object>();

    /// <summary>
    /// The only route that records the status for translation; callers that assign lblStatus.Text
    /// directly get their text replaced by the last SetStatus message when the language changes.
    /// </summary>
    private void SetStatus(string key, params object[] args)
    {
        _statusKey = key;
        _statusArgs = args;
        // Messages without arguments skip string.Format, so braces in them are not read as
        // placeholders.
        lblStatus.Text = args.Length == 0 ? T(key) : F(key, args);
    }

    /// <summary>
    /// Picks the two largest units: 3725 s gives "1 h 2 min", 95 s gives "1 min 35 s", and 0.3 s
    /// rounds to 0 and is raised to "1 s".
    /// </summary>
    internal static string Duration(TimeSpan t) => t.TotalHours >= 1
        ? $"{(int)t.TotalHours} h {t.Minutes} min"
        : t.TotalMinutes >= 1
            ? $"{(int)t.TotalMinutes} min {t.Seconds} s"
            : $"{Math.Max(1, (int)Math.Round(t.TotalSeconds))} s";

    /// <summary>
    /// FirstOrDefault on the value tuple yields (null, null) when no code matches, so the name
    /// falls back to the code itself and then to "?" when the code is null.
    /// </summary>
    internal static string LangName(string? code) => SpeechLangs.FirstOrDefault(l => l.code == code).name ?? code ?? "?";

    /// <summary>
    /// Sets every visible string, then reapplies the saved option values, because refilling
    /// ItemsSource resets the combo selections.
    /// </summary>
    private void ApplyLanguage()
    {
        _loading = true;
        tbSubtitle.Text = T("subtitle");
        lblFiles.Text = T("files");
        btnAddFiles.Content = T("add_files");
        btnClearFiles.Content = T("clear_files");
        lblDropHint.Text = T("drop_hint");
        lblModelLabel.Text = T("model_label");
        // Each entry is looked up as "model_" plus the enum name, so a ModelKind member needs a
        // matching TR key.
        comboModel.ItemsSource = ModelInfo.All.Select(m => T("model_" + m.Kind)).ToList();
        comboModel.SelectedIndex = (int)_model;
        lblModelDelete.Text = T("model_delete");
        lblLangLabel.Text = T("lang_label");
        comboLanguage.ItemsSource = new[] { T("lang_auto") }.Concat(SpeechLangs.Select(l => l.name)).ToList();
        // "auto" is not in SpeechLangs, so li is -1 and index 0, the automatic entry, is selected;
        // otherwise the code's position is shifted by one.
        int li = Array.FindIndex(SpeechLangs, l => l.code == _speechLang);
        comboLanguage.SelectedIndex = li < 0 ? 0 : li + 1;
        chkTranslate.Content = T("opt_translate");
        chkTranslate.ToolTip = T("tip_translate");
        chkTranslate.IsChecked = _translate;
        chkAutoSave.Content = T("opt_autosave");
        chkAutoSave.ToolTip = T("tip_autosave");
        chkAutoSave.IsChecked = _autoSave;
        chkSaveTxt.IsChecked = _saveTxt;
        chkSaveSrt.IsChecked = _saveSrt;
        chkSaveVtt.IsChecked = _saveVtt;
        chkTimestamps.Content = T("opt_timestamps");
        chkTimestamps.IsChecked = _timestamps;
        btnCopy.Content = T("copy");
        btnExportTxt.ToolTip = T("tip_txt");
        btnExportSrt.ToolTip = T("tip_srt");
        btnExportVtt.ToolTip = T("tip_vtt");
        lblOutputEmpty.Text = T("output_empty");
        btnDonate.Content = T("donate");
        lblVersion.Text = "v" + AppVersion;
        // Only after an update was found; the banner text is translated again here because
        // CheckForUpdateAsync sets it just once.
        if (_updateVersion != null)
        {
            lblBannerMsg.Text = string.Format(T("update_msg"), _updateVersion);
            lblBannerDownload.Text = T("update_download");
        }

        // Cleared before the refresh calls below so that later real user changes reach the
        // handlers again.
        _loading = false;
        // Each file item rebuilds its own status text in the new language.
        foreach (var f in _files) f.Refresh();
        UpdateModelStatus();
        UpdateEnabled();
        UpdateOutputHeader();
        SetStatus(_statusKey, _statusArgs);
        UpdateLangButtons();
        // Forces a new measure pass over the whole visual tree so the layout adapts to the changed
        // string lengths.
        InvalidateTree(this);
    }

    /// <summary>
    /// Recurses depth-first through visual children; elements that are not UIElements are passed
    /// through without being invalidated.
    /// </summary>
    private static void InvalidateTree(DependencyObject d)
    {
        if (d is UIElement ui) ui.InvalidateMeasure();
        for (int i = 0, n = VisualTreeHelper.GetChildrenCount(d); i < n; i++)
            InvalidateTree(VisualTreeHelper.GetChild(d, i));
    }

    /// <summary>
    /// Highlights the button whose Tag equals _lang and resets the rest to the theme's border and
    /// text colours.
    /// </summary>
    private void UpdateLangButtons()
    {
        var sel = new SolidColorBrush(Color.FromRgb(0x65, 0xA3, 0x0D));
        foreach (var b in new[] { btnLangSK, btnLangEN, btnLangCZ, btnLangDE })
        {
            bool on = (string?)b.Tag == _lang;
            b.Background = on ? sel : Brushes.Transparent;
            // FindResource copies the current theme brush once, which is why BtnTheme_Click calls
            // this method again after switching.
            b.BorderBrush = on ? sel : (Brush)FindResource("ThemeBorder");
            // The active button gets a fixed white foreground; the others are bound to the theme
            // resource so they follow later theme changes by themselves.
            if (on) b.Foreground = Brushes.White;
            else b.SetResourceReference(Button.ForegroundProperty, "ThemeText2");
        }
    }

    private void BtnLang_Click(object sender, RoutedEventArgs e)
    {
        // The language code comes from the button's Tag; a sender without a string Tag is ignored.
        if ((sender as FrameworkElement)?.Tag is not string code) return;
        _lang = code;
        // Written to its own file right away; a failed write is ignored, so the choice then lasts
        // only for this session.
        try { Directory.CreateDirectory(Root); File.WriteAllText(LangPath, _lang); } catch { }
        ApplyLanguage();
    }

    private void BtnTheme_Click(object sender, RoutedEventArgs e)
    {
        _isDark = !_isDark;
        ApplyTheme();
        UpdateLangButtons();
        foreach (var f in _files) f.Refresh();
        SaveSettings();
    }

    /// <summary>
    /// Replaces every merged application dictionary with the single theme file, so any other merged
    /// dictionary is removed as well.
    /// </summary>
    private void ApplyTheme()
    {
        var dicts = Application.Current.Resources.MergedDictionaries;
        dicts.Clear();
        dicts.Add(new ResourceDictionary
        {
            Source = new Uri($@"pack://application:,,,/Speech Transcriber;component/Themes/{(_isDark ? "DarkTheme" : "LightTheme")}.xaml")
        });
    }

    /// <summary>
    /// Reads the key/value settings file; missing keys fall back to the defaults given here, with
    /// only "txt" defaulting to on.
    /// </summary>
    private void LoadSettings()
    {
        var v = SpeechSettings.Load(SettingsPath);
        _isDark = SpeechSettings.Flag(v, "dark");
        _model = ModelInfo.Parse(v.GetValueOrDefault("model"));
        // A saved speech language is accepted only if it is "auto" or a known code; anything else,
        // including a missing key, becomes "auto".
        _speechLang = v.TryGetValue("speech", out var sl) && (sl == "auto" || SpeechLangs.Any(l => l.code == sl)) ? sl : "auto";
        _translate = SpeechSettings.Flag(v, "translate");
        _autoSave = SpeechSettings.Flag(v, "autosave");
        _saveTxt = SpeechSettings.Flag(v, "txt", true);
        _saveSrt = SpeechSettings.Flag(v, "srt");
        _saveVtt = SpeechSettings.Flag(v, "vtt");
        _timestamps = SpeechSettings.Flag(v, "timestamps");

        // The UI language file is optional; an unreadable file or an unknown code keeps the
        // default "sk".
        try
        {
            if (File.Exists(LangPath))
            {
                var l = File.ReadAllText(LangPath).Trim();
                if (UiLangs.Contains(l)) _lang = l;
            }
        }
        catch { }
    }

    /// <summary>
    /// Writes every option except the UI language; a failure is swallowed, so the options simply
    /// are not kept for the next start.
    /// </summary>
    private void SaveSettings()
    {
        try
        {
            SpeechSettings.Save(SettingsPath, new Dictionary<string, string>
            {
                ["dark"] = B(_isDark), ["model"] = _model.ToString(), ["speech"] = _speechLang,
                ["translate"] = B(_translate), ["autosave"] = B(_autoSave),
                ["txt"] = B(_saveTxt), ["srt"] = B(_saveSrt), ["vtt"] = B(_saveVtt),
                ["timestamps"] = B(_timestamps)
            });
        }
        catch { }

        // Booleans are stored as "1" or "0".
        static string B(bool b) => b ? "1" : "0";
    }

    // ---- možnosti

    private void Option_Changed(object? sender, RoutedEventArgs? e)
    {
        // Skips changes made by ApplyLanguage, and events raised during InitializeComponent before
        // the other controls exist.
        if (_loading || !IsInitialized) return;

        _translate = chkTranslate.IsChecked ?? false;
        _autoSave = chkAutoSave.IsChecked ?? false;
        _saveTxt = chkSaveTxt.IsChecked ?? false;
        _saveSrt = chkSaveSrt.IsChecked ?? false;
        _saveVtt = chkSaveVtt.IsChecked ?? false;

        // Auto-save with no format selected would write nothing, so TXT is switched back on;
        // setting IsChecked raises this handler again, which then finds a valid state.
        if (_autoSave && !_saveTxt && !_saveSrt && !_saveVtt)
        {
            _saveTxt = true;
            chkSaveTxt.IsChecked = true;
        }

        // Index -1 (nothing selected) leaves _speechLang unchanged; index 0 is "auto", and index n
        // maps to SpeechLangs[n - 1].
        if (comboLanguage.SelectedIndex >= 0)
            _speechLang = comboLanguage.SelectedIndex == 0 ? "auto" : SpeechLangs[comboLanguage.SelectedIndex - 1].code;

        UpdateModelStatus();
        UpdateEnabled();
        SaveSettings();
    }

    /// <summary>
    /// Looked up again on each use, so it always matches the current _model.
    /// </summary>
    private ModelInfo Model => ModelInfo.Of(_model);

    private void ComboModel_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || !IsInitialized || comboModel.SelectedIndex < 0) return;
        // Relies on the combo items having been built in ModelInfo.All order, matching the enum
        // values.
        _model = (ModelKind)comboModel.SelectedIndex;
        UpdateModelStatus();
        UpdateEnabled();
        SaveSettings();
    }

    /// <summary>
    /// Shows whether the chosen model is on disk and, for the small models, a hint to pick a larger
    /// one.
    /// </summary>
    private void UpdateModelStatus()
    {
        bool ready = TranscriptionEngine.IsModelReady(Model);
        lblModelStatus.Text = ready ? T("model_ready") : F("model_missing", SpeechFiles.Size(Model.Bytes));
        // Deleting is offered only for a downloaded model and not during a run, when the model may
        // be in use.
        lblModelDelete.Visibility = ready && !_busy ? Visibility.Visible : Visibility.Collapsed;

        // The hint shows only for Tiny or Base combined with automatic detection or one of the
        // listed language codes; for example Base with "cs" shows it, Small with "cs" does not.
        bool hint = _model is ModelKind.Tiny or ModelKind.Base && _speechLang is "auto" or "sk" or "sl" or "sr" or "cs" or "hu" or "hr" or "pl" or "uk" or "ro" or "bg";
        lblModelHint.Text = hint ? T("model_hint_sk") : "";
        lblModelHint.Visibility = hint ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Guarded against a run that started after the link was shown; the delete happens only after a
    /// Yes answer.
    /// </summary>
    private void LblModelDelete_Click(object sender, MouseButtonEventArgs e)
    {
        if (_busy) return;
        var m = Model;
        if (MessageBox.Show(this, F("model_delete_confirm", m.Kind, SpeechFiles.Size(m.Bytes)),
                "Speech Transcriber", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        // A failed delete is shown in the status bar, and the model status is refreshed either
        // way.
        try { TranscriptionEngine.DeleteModel(m); }
        catch (Exception ex) { SetStatus("err_generic", ex.Message); }
        UpdateModelStatus();
    }

    // ---- zoznam súborov

    private void BtnAddFiles_Click(object sender, RoutedEventArgs e) => PickFiles();

    /// <summary>
    /// The drop area opens the file picker only while the list is empty; once files are listed,
    /// clicks there do nothing.
    /// </summary>
    private void DropZone_Click(object sender, MouseButtonEventArgs e)
    {
        if (_files.Count == 0) PickFiles();
    }

    /// <summary>
    /// The first filter lists every supported extension joined by semicolons, for example
    /// "*.mp3;*.wav", and a second "*.*" entry lets the user pick any file, which AddFiles then
    /// checks.
    /// </summary>
    private void PickFiles()
    {
        var filter = $"{T("file_filter")}|{string.Join(";", SpeechFiles.Extensions.Select(x => "*" + x))}|{T("all_files")}|*.*";
        var dlg = new OpenFileDialog { Multiselect = true, Filter = filter };
        if (dlg.ShowDialog(this) == true) AddFiles(dlg.FileNames);
    }

    /// <summary>
    /// Accepts files and folders from the picker or drag and drop; unsupported files are named in
    /// the status bar, and files already in the list are not added twice.
    /// </summary>
    internal void AddFiles(IEnumerable<string> paths)
    {
        var skipped = new List<string>();
        FileItem? firstNew = null;

        foreach (var p in paths)
        {
            // A folder adds its supported files from the top level only, sorted by name; the
            // recursive call does its own selection and status update.
            if (Directory.Exists(p))
            {
                AddFiles(Directory.EnumerateFiles(p).Where(SpeechFiles.IsSupported).OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase));
                continue;
            }

            if (!SpeechFiles.IsSupported(p))
            {
                skipped.Add(Path.GetFileName(p));
                continue;
            }

            // Paths are compared without regard to case, the way Windows file names are.
            var dup = _files.FirstOrDefault(f => string.Equals(f.FullPath, p, StringComparison.OrdinalIgnoreCase));
            // An existing entry can still become the selection target, so dropping a listed file
            // again selects it.
            if (dup != null) { firstNew ??= dup; continue; }

            var fi = new FileItem(p, this);
            _files.Add(fi);
            firstNew ??= fi;
        }

        // During a run the selection is left alone so the view of the working file does not jump.
        if (firstNew != null && !_busy) lstFiles.SelectedItem = firstNew;
        if (skipped.Count > 0)
            SetStatus("skipped_fmt", string.Join(", ", skipped.Take(3)) + (skipped.Count > 3 ? " …" : ""));
        UpdateEnabled();
    }

    private void Window_DragOver(object sender, DragEventArgs e)
    {
        // Only file drops are accepted, as copies; marking the event handled keeps child controls
        // from changing the cursor effect.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void Window_Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is string[] paths) AddFiles(paths);
    }

    /// <summary>
    /// The row's remove button carries its FileItem in Tag.
    /// </summary>
    private void ItemRemove_Click(object? sender, RoutedEventArgs? e)
    {
        if ((sender as FrameworkElement)?.Tag is FileItem f) RemoveItem(f);
    }

    /// <summary>
    /// A file being transcribed cannot be removed; after a removal the item now at the same
    /// position, or the last one, is selected if nothing else is.
    /// </summary>
    private void RemoveItem(FileItem f)
    {
        if (f.State == ItemState.Working) return;
        int i = _files.IndexOf(f);
        _files.Remove(f);
        // For example removing the last of three selected items selects index min(2, 1) = 1, the
        // new last item.
        if (_files.Count > 0 && lstFiles.SelectedItem == null)
            lstFiles.SelectedIndex = Math.Min(i, _files.Count - 1);
    }

    private void LstFiles_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Delete && lstFiles.SelectedItem is FileItem f)
        {
            RemoveItem(f);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Removes everything except a working item; the ToList copy is needed because removing from
    /// the collection while enumerating it would throw.
    /// </summary>
    private void BtnClearFiles_Click(object sender, RoutedEventArgs e)
    {
        foreach (var f in _files.Where(x => x.State != ItemState.Working).ToList()) _files.Remove(f);
    }

    /// <summary>
    /// Runs on every change to the file list, toggling between the drop hint and the list.
    /// </summary>
    private void UpdateFilesUi()
    {
        bool has = _files.Count > 0;
        lblDropHint.Visibility = has ? Visibility.Collapsed : Visibility.Visible;
        lstFiles.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
        dropZone.Cursor = has ? Cursors.Arrow : Cursors.Hand;
        btnClearFiles.Visibility = has ? Visibility.Visible : Visibility.Collapsed;

        // If the shown file was removed, or nothing was shown, the panel switches to the current
        // selection.
        if (!_files.Contains(_current!)) ShowItem(lstFiles.SelectedItem as FileItem);
        UpdateEnabled();
    }

    private void LstFiles_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        ShowItem(lstFiles.SelectedItem as FileItem);
    }

    /// <summary>
    /// Files that still need a run: waiting, stopped or failed ones; finished files are run again
    /// only through the selection in RunAsync.
    /// </summary>
    private List<FileItem> Pending => _files.Where(f => f.State is ItemState.Waiting or ItemState.Stopped or ItemState.Failed).ToList();

    /// <summary>
    /// Sets which options can be used and what the main button says: Stop during a run, a count for
    /// several pending files, and "again" when only a finished selection remains.
    /// </summary>
    private void UpdateEnabled()
    {
        // Can be reached through handlers fired during InitializeComponent, before the controls it
        // touches exist.
        if (!IsInitialized) return;

        foreach (var c in new Control[] { comboModel, comboLanguage, chkTranslate, chkAutoSave })
            c.IsEnabled = !_busy;
        // The format checkboxes only matter with auto-save on, so they are enabled only then.
        foreach (var c in new Control[] { chkSaveTxt, chkSaveSrt, chkSaveVtt })
            c.IsEnabled = !_busy && _autoSave;
        btnClearFiles.IsEnabled = !_busy;

        int pending = Pending.Count;
        if (_busy)
        {
            btnTranscribe.Content = T("stop");
            btnTranscribe.IsEnabled = true;
        }
        else if (pending > 1)
        {
            btnTranscribe.Content = F("transcribe_n", pending);
            btnTranscribe.IsEnabled = true;
        }
        else if (pending == 1)
        {
            btnTranscribe.Content = T("transcribe");
            btnTranscribe.IsEnabled = true;
        }
        else
        {
            // With nothing pending, the button re-runs the selected file; with no selection it is
            // disabled.
            btnTranscribe.Content = lstFiles.SelectedItem is FileItem ? T("transcribe_again") : T("transcribe");
            btnTranscribe.IsEnabled = lstFiles.SelectedItem is FileItem;
        }

        UpdateModelStatus();
    }

    // ---- prepis

    private void BtnTranscribe_Click(object sender, RoutedEventArgs e)
    {
        // During a run the button acts as Stop; it is disabled after cancelling so further clicks
        // do nothing until RunAsync's finally enables it again.
        if (_busy) { _cts?.Cancel(); btnTranscribe.IsEnabled = false; return; }
        _ = RunAsync();
    }

    /// <summary>
    /// Processes the queue in order: downloads the model if needed, then transcribes each file,
    /// counts successes, reports a summary, and in finally brings every control back to the idle
    /// state.
    /// </summary>
    internal async Task RunAsync()
    {
        if (_busy) return;

        // If nothing is pending, the selected file is reset and run again alone.
        var queue = Pending;
        if (queue.Count == 0)
        {
            if (lstFiles.SelectedItem is FileItem sel)
            {
                sel.Reset();
                queue.Add(sel);
            }
            else
            {
                SetStatus("st_ready");
                return;
            }
        }

        _busy = true;
        // Kept in a local as well, so the finally block disposes the exact source this run created
        // even though _cts is set back to null.
        var cts = _cts = new CancellationTokenSource();
        foreach (var f in queue) f.Reset();
        UpdateEnabled();

        pbProgress.Value = 0;
        pbProgress.Visibility = Visibility.Visible;
        lblEta.Text = "";

        // Options are copied once so the whole run uses the same model, language and formats; the
        // option controls are disabled meanwhile anyway.
        var model = Model;
        string lang = _speechLang;
        bool translate = _translate;
        bool autoSave = _autoSave;
        var formats = new List<string>();
        if (_saveTxt) formats.Add(".txt");
        if (_saveSrt) formats.Add(".srt");
        if (_saveVtt) formats.Add(".vtt");

        int ok = 0;
        int total = queue.Count;
        bool stopped = false;

        try
        {
            if (!TranscriptionEngine.IsModelReady(model))
            {
                // A failed or cancelled download ends the run early; the return still passes
                // through finally, and SetStatus in DownloadAsync has already reported the reason.
                if (!await DownloadAsync(model, cts.Token))
                {
                    stopped = cts.IsCancellationRequested;
                    return;
                }
            }

            // queue.Count is read again on each pass because the queue can grow inside the loop.
            for (int i = 0; i < queue.Count; i++)
            {
                // zaraďujú sa aj súbory pridané počas prepisu
                foreach (var p in Pending) if (!queue.Contains(p)) queue.Add(p);
                // Files added during the run are appended, so total can grow; for example a third
                // file dropped while file 1 of 2 runs makes the next prefix "File 2 of 3".
                total = queue.Count;

                var f = queue[i];
                // Files removed from the list after they were queued are skipped.
                if (!_files.Contains(f)) continue;
                // After Stop, every remaining queued file is marked stopped without being started.
                if (cts.IsCancellationRequested) { f.SetStopped(); continue; }

                if (await TranscribeOneAsync(f, model, lang, translate, autoSave ? formats : null, i, total, cts.Token))
                    ok++;

                if (cts.IsCancellationRequested) stopped = true;
            }

            if (stopped)
            {
                SetStatus("st_stopped");
                return;
            }

            // A single finished file gets a detailed line with its segment count and time; the
            // detected language is added only when detection was automatic and reported one.
            if (total == 1 && queue[0].State == ItemState.Done)
            {
                var f = queue[0];
                string det = f.Language != null && lang == "auto" ? F("detected", LangName(f.Language)) + " · " : "";
                SetStatus("st_done_one", f.Segments.Count, det + F("took", Duration(f.Took)));
                if (autoSave && f.SavedFiles.Count > 0)
                    lblStatus.Text += T("st_saved_next");
            }
            else if (total > 1)
            {
                SetStatus("st_done_many", ok, total);
                if (autoSave && ok > 0) lblStatus.Text += T("st_saved_next");
            }
        }
        finally
        {
            // Anything still waiting or working at this point, because of an early return or an
            // exception, is marked stopped so it counts as pending next time.
            foreach (var f in queue.Where(f => f.State is ItemState.Waiting or ItemState.Working))
                f.SetStopped();

            _busy = false;
            _cts = null;
            cts.Dispose();
            pbProgress.Visibility = Visibility.Collapsed;
            lblEta.Text = "";
            UpdateEnabled();
            // When the user asked to close during the run, Close now succeeds because _busy is
            // false.
            if (_closeAfterStop) Close();
        }
    }

    /// <summary>
    /// Checks disk space, then downloads with progress and an ETA; it returns false after writing a
    /// status message for cancellation, a damaged download, a network or disk error, or any other
    /// failure.
    /// </summary>
    private async Task<bool> DownloadAsync(ModelInfo m, CancellationToken ct)
    {
        try
        {
            Directory.CreateDirectory(TranscriptionEngine.ModelsDir);
            var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(TranscriptionEngine.ModelsDir))!);
            // Needs the model size plus 200 MiB free; if the check itself throws, for example
            // because the drive cannot be queried, the download goes ahead anyway.
            if (drive.AvailableFreeSpace < m.Bytes + 200L * 1024 * 1024)
            {
                SetStatus("err_disk", SpeechFiles.Size(m.Bytes));
                return false;
            }
        }
        catch { }

        var sw = Stopwatch.StartNew();
        long startBytes = -1;
        // Progress<T> created on the UI thread posts its callbacks back to that thread, so the
        // controls can be updated directly here.
        var progress = new Progress<(long received, long total)>(p =>
        {
            // The first reported byte count becomes the ETA baseline, so bytes already counted at
            // the first report are not treated as downloaded during the elapsed time.
            if (startBytes < 0) startBytes = p.received;
            pbProgress.Value = p.total > 0 ? (double)p.received / p.total : 0;
            SetStatus("st_downloading", m.Kind, SpeechFiles.Size(p.received), SpeechFiles.Size(p.total));
            // For example with 148 MB in total, 50 MB at the first report and 99 MB now, frac is
            // 49 / 98 = 0.5; before any bytes beyond the baseline are known, it stays 0.
            double frac = p.total > startBytes ? (double)(p.received - startBytes) / (p.total - startBytes) : 0;
            lblEta.Text = SpeechFiles.Eta(sw.Elapsed, frac) is { } eta ? F("eta", Duration(eta)) : "";
        });

        try
        {
            SetStatus("st_downloading", m.Kind, SpeechFiles.Size(0), SpeechFiles.Size(m.Bytes));
            await TranscriptionEngine.DownloadModelAsync(m, progress, ct);
            UpdateModelStatus();
            return true;
        }
        catch (OperationCanceledException)
        {
            SetStatus("st_stopped");
        }
        catch (ModelDownloadException)
        {
            SetStatus("err_download_bad");
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException)
        {
            // HTTP failures that carry a status code show just the number, such as 404; other
            // network and disk errors show their message.
            SetStatus("err_download", ex is HttpRequestException { StatusCode: { } c }
                ? ((int)c).ToString(CultureInfo.InvariantCulture) : ex.Message);
        }
        catch (Exception ex)
        {
            SetStatus("err_download", ex.Message);
        }
        return false;
    }

    /// <summary>
    /// Converts one file to a temporary WAV, transcribes it with live updates, and writes the
    /// chosen formats next to the source; it returns true only when the file finished and every
    /// save succeeded.
    /// </summary>
    private async Task<bool> TranscribeOneAsync(FileItem f, ModelInfo model, string lang, bool translate,
        List<string>? formats, int index, int total, CancellationToken ct)
    {
        // In a batch every status line starts with a prefix such as "File 2 of 5 · ".
        string prefix = total > 1 ? F("st_batch", index + 1, total) + " · " : "";
        f.Begin(lang, translate);
        // prehliadanie iného súboru sa pri práci na viacerých nezmení
        if (lstFiles.SelectedItem == f || lstFiles.SelectedItem == null) lstFiles.SelectedItem = f;
        if (_current == f) ShowItem(f);

        // Records the step in progress so the catch blocks can tell decode errors from model
        // errors: "convert", then "model", then "run" once the first segment or progress report
        // arrives.
        string stage;
        // Maps a file's own progress into the whole batch: with index 1 of 4 and frac 0.55, the
        // bar shows (1 + 0.55) / 4 = 0.3875.
        double Overall(double frac) => (index + frac) / total;
        // Conversion fills the first 10% of each file's progress.
        void Convert(double p) { f.Progress = p * 0.1; pbProgress.Value = Overall(p * 0.1); }
        // Segments are posted to the dispatcher so they are added on the UI thread in the order
        // they arrive.
        void Live(Segment s) => Dispatcher.BeginInvoke(() => { stage = "run"; f.AddLive(s); });

        // A unique temp name under the pattern CleanStaleTemp looks for; the finally block deletes
        // it.
        string wav = Path.Combine(Path.GetTempPath(), $"speechtranscriber_{Guid.NewGuid():N}.wav");
        var sw = Stopwatch.StartNew();
        stage = "convert";

        try
        {
            // The source may have been moved or deleted since it was added to the list.
            if (!File.Exists(f.FullPath))
            {
                f.Fail(T("err_missing"));
                SetStatus("err_missing");
                return false;
            }

            lblStatus.Text = prefix + F("st_converting", f.Name);
            f.Progress = 0;
            // Returns the media length, which is stored on the item before transcription starts.
            f.Length = await TranscriptionEngine.ConvertToWavAsync(f.FullPath, wav, new Progress<double>(Convert), ct);

            stage = "model";
            lblStatus.Text = prefix + F("st_loading_model", f.Name);
            var tsw = Stopwatch.StartNew();

            int lastPct = -1;
            // Takes a whole percentage and fills the remaining 90%: p = 50 gives 0.1 + 0.45 =
            // 0.55, shown as 55 %. Repeated percentages are dropped, as are reports that arrive
            // after the run ended.
            void Transcribing(int p) => Dispatcher.BeginInvoke(() =>
            {
                if (p == lastPct || !_busy) return;
                lastPct = p;
                stage = "run";
                double val = 0.1 + p / 100.0 * 0.9;
                f.Progress = val;
                pbProgress.Value = Overall(val);
                lblStatus.Text = prefix + F("st_transcribing", f.Name, (int)Math.Round(val * 100));
                // The ETA uses only the transcription stopwatch, so conversion and download time
                // do not distort it.
                lblEta.Text = SpeechFiles.Eta(tsw.Elapsed, p / 100.0) is { } eta ? F("eta", Duration(eta)) : "";
            });

            var result = await TranscriptionEngine.TranscribeAsync(wav, model, lang, translate, Live, Transcribing, ct);
            // A result returned after Stop is treated as stopped rather than finished.
            ct.ThrowIfCancellationRequested();

            f.Finish(result, sw.Elapsed);

            // Files with no recognised speech get no output files.
            if (formats is { Count: > 0 } && result.Segments.Count > 0)
            {
                foreach (var ext in formats)
                {
                    try
                    {
                        string path = SpeechFiles.OutputPath(f.FullPath, ext);
                        // Each format goes to its own path next to the source; the first failed
                        // write marks the item failed and the remaining formats are not written.
                        Transcript.Write(path, Render(f, ext), ext != ".txt");
                        f.SavedFiles.Add(path);
                    }
                    catch (Exception ex)
                    {
                        f.Fail(F("err_save", ex.Message));
                        SetStatus("err_save", ex.Message);
                        return false;
                    }
                }
            }

            // The view is refreshed so it shows the finished text in place of the live text.
            if (_current == f) ShowItem(f);
            return true;
        }
        catch (OperationCanceledException)
        {
            f.SetStopped();
            return false;
        }
        catch (NoAudioException)
        {
            f.Fail(T("err_no_audio"));
            lblStatus.Text = prefix + f.Name + ": " + T("err_no_audio");
            return false;
        }
        catch (FileNotFoundException ex) when (ex.Message == "ffmpeg.exe")
        {
            f.Fail(T("err_ffmpeg"));
            SetStatus("err_ffmpeg");
            return false;
        }
        catch (InvalidOperationException ex) when (stage == "convert")
        {
            f.Fail(F("err_decode", ex.Message));
            lblStatus.Text = prefix + f.Name + ": " + F("err_decode", ex.Message);
            return false;
        }
        catch (Exception ex)
        {
            // Unexpected failures are written to the shared crash log under the "transcribe" tag
            // before being shown on the item.
            Evnevia.Shared.CrashLog.Write("transcribe", ex);
            // A failure before the first progress report is described as a model load error.
            string msg = stage == "model" ? F("err_model", ex.Message) : F("err_generic", ex.Message);
            f.Fail(msg);
            lblStatus.Text = prefix + f.Name + ": " + msg;
            return false;
        }
        finally
        {
            // Runs on success, failure and cancellation; a failed delete leaves the file for
            // CleanStaleTemp to remove later.
            try { if (File.Exists(wav)) File.Delete(wav); } catch { }
        }
    }

    /// <summary>
    /// Subtitle formats are always built from the timed segments; any other extension uses the
    /// user's edited text if there is one, otherwise the plain transcript.
    /// </summary>
    internal static string Render(FileItem f, string ext) => ext switch
    {
        ".srt" => Transcript.ToSrt(f.Segments),
        ".vtt" => Transcript.ToVtt(f.Segments),
        _ => f.EditedText ?? Transcript.ToPlainText(f.Segments),
    };

    /// <summary>
    /// Fills the text box for a file: empty for none, live text while working, timestamped or
    /// editable text when done; editing, copying and exporting are allowed only for a finished file
    /// that has segments.
    /// </summary>
    private void ShowItem(FileItem? f)
    {
        _current = f;
        // Guards the programmatic text change below from being taken as a user edit.
        _showingText = true;
        bool canEdit = f is { State: ItemState.Done } && f.Segments is { Count: > 0 };

        if (f == null)
        {
            txtOutput.Text = "";
        }
        else if (f.State == ItemState.Working)
        {
            txtOutput.Text = f.LiveText;
        }
        else if (_timestamps && canEdit)
        {
            // The timestamped view is built from the segments and does not include the user's
            // edits.
            txtOutput.Text = Transcript.ToTimestamped(f.Segments);
        }
        else
        {
            txtOutput.Text = f.EditedText ?? (canEdit ? Transcript.ToPlainText(f.Segments) : "");
        }

        _showingText = false;
        // Read-only while timestamps are shown, since edits are compared against the plain
        // transcript only.
        txtOutput.IsReadOnly = !canEdit || _timestamps;
        btnExportTxt.IsEnabled = btnExportSrt.IsEnabled = btnExportVtt.IsEnabled = btnCopy.IsEnabled = canEdit;
        // The placeholder hint is hidden while a file is working, even before its first segment
        // arrives.
        lblOutputEmpty.Visibility = txtOutput.Text.Length == 0 && f?.State != ItemState.Working
            ? Visibility.Visible : Visibility.Collapsed;
        UpdateOutputHeader();
        UpdateEnabled();
    }

    /// <summary>
    /// Appends one live segment to the text box, separated by a space, but only while that file is
    /// the one being shown.
    /// </summary>
    internal void OnLive(FileItem f, Segment s)
    {
        if (_current != f) return;
        _showingText = true;
        txtOutput.AppendText((txtOutput.Text.Length > 0 ? " " : "") + s.Text.Trim());
        txtOutput.ScrollToEnd();
        _showingText = false;
        lblOutputEmpty.Visibility = Visibility.Collapsed;
    }

    private void UpdateOutputHeader()
    {
        string h = T("output");
        if (_current is { } f)
        {
            h += "  ·  " + f.Name;
            if (f.EditedText != null) h += "  (" + T("edited") + ")";
        }
        lblOutput.Text = h;
    }

    /// <summary>
    /// Keeps EditedText set only while the user's text differs from the plain transcript; typing it
    /// back to the original clears the edit and the "(edited)" marker.
    /// </summary>
    private void TxtOutput_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Ignores programmatic changes, files that are not finished, and the read-only timestamp
        // view.
        if (_showingText || _current is not { State: ItemState.Done } f || _timestamps) return;

        string original = Transcript.ToPlainText(f.Segments);
        f.EditedText = txtOutput.Text == original ? null : txtOutput.Text;
        lblOutputEmpty.Visibility = Visibility.Collapsed;
        UpdateOutputHeader();
    }

    /// <summary>
    /// The timestamp option is saved here rather than in Option_Changed, then the current file is
    /// shown again in the chosen view.
    /// </summary>
    private void ChkTimestamps_Click(object sender, RoutedEventArgs e)
    {
        _timestamps = chkTimestamps.IsChecked ?? false;
        SaveSettings();
        ShowItem(_current);
    }

    // ---- export

    private void BtnCopy_Click(object sender, RoutedEventArgs e)
    {
        if (_current is not { State: ItemState.Done } f) return;
        // Copies what the view shows: timestamped text when that option is on, otherwise the
        // edited or plain transcript.
        string text = _timestamps ? Transcript.ToTimestamped(f.Segments) : Render(f, ".txt");

        // schránka je občas dočasne obsadená inou appkou
        for (int i = 0; i < 5; i++)
        {
            try
            {
                System.Windows.Clipboard.SetText(text);
                SetStatus("copied");
                return;
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                if (i == 4) SetStatus("err_generic", ex.Message);
                else System.Threading.Thread.Sleep(60);
            }
        }
    }

    private void BtnExportTxt_Click(object sender, RoutedEventArgs e) => Export(".txt", "Text|*.txt");
    private void BtnExportSrt_Click(object sender, RoutedEventArgs e) => Export(".srt", "SubRip (SRT)|*.srt");
    private void BtnExportVtt_Click(object sender, RoutedEventArgs e) => Export(".vtt", "WebVTT|*.vtt");

    /// <summary>
    /// Offers a save dialog that defaults to the source's folder and base name; the TXT export
    /// follows the timestamp option, and subtitle exports use the segments.
    /// </summary>
    private void Export(string ext, string filter)
    {
        if (_current is not { State: ItemState.Done } f) return;

        var dlg = new SaveFileDialog
        {
            Filter = filter,
            FileName = Path.GetFileNameWithoutExtension(f.FullPath) + ext,
            InitialDirectory = Path.GetDirectoryName(f.FullPath)
        };
        if (dlg.ShowDialog(this) != true) return;

        try
        {
            string text = ext == ".txt" && _timestamps ? Transcript.ToTimestamped(f.Segments) : Render(f, ext);
            Transcript.Write(dlg.FileName, text, ext != ".txt");
            SetStatus("saved_to", dlg.FileName);
        }
        catch (Exception ex)
        {
            SetStatus("err_save", ex.Message);
        }
    }

    // ---- okno

    private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        // Settings are saved on every close attempt, including ones that end up cancelled.
        SaveSettings();

        if (_busy)
        {
            // The question is asked only on the first attempt; a second close while the run is
            // still stopping goes straight to cancelling.
            if (!_closeAfterStop)
            {
                if (MessageBox.Show(this, T("close_busy"), "Speech Transcriber",
                        MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                {
                    e.Cancel = true;
                    return;
                }
            }

            // The close is always put off during a run; RunAsync's finally calls Close again once
            // the work has stopped.
            e.Cancel = true;
            _closeAfterStop = true;
            _cts?.Cancel();
        }
    }

    private void BtnDonate_Click(object sender, RoutedEventArgs e) => OpenUrl("https://ko-fi.com/exampledev");
    private void LblEvneviaLink_Click(object sender, MouseButtonEventArgs e) => OpenUrl("https://maker.example");

    // ---- aktualizácie

    private string? _updateVersion;

    /// <summary>
    /// Fetches the published version file, takes its "version" string with a regular expression,
    /// and shows the banner only if it parses and is newer than AppVersion; any failure, such as
    /// being offline, is ignored.
    /// </summary>
    private async Task CheckForUpdateAsync()
    {
        try
        {
            string json = await UpdateHttp.GetStringAsync(WebUrl + "version.json");
            var m = System.Text.RegularExpressions.Regex.Match(json, @"""version""\s*:\s*""([^""]+)""");
            if (m.Success && Version.TryParse(m.Groups[1].Value.Trim(), out var latest)
                && Version.TryParse(AppVersion, out var current) && latest > current)
            {
                _updateVersion = latest.ToString(latest.Build < 0 ? 2 : 3);
                lblBannerMsg.Text = string.Format(T("update_msg"), _updateVersion);
                lblBannerDownload.Text = T("update_download");
                bannerPanel.Visibility = Visibility.Visible;
            }
        }
        catch { }
    }

    private void BtnBannerClose_Click(object sender, RoutedEventArgs e) => bannerPanel.Visibility = Visibility.Collapsed;
    private void BannerDownload_Click(object sender, MouseButtonEventArgs e) => OpenUrl(WebUrl);

    /// <summary>
    /// UseShellExecute lets the shell open the address in the default browser; a failure to launch
    /// is ignored.
    /// </summary>
    private static void OpenUrl(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
    }
}
