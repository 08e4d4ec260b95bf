/*
 * Picks one of six interface languages once, from the current UI culture, and serves installer
 * text through read-only properties that each pass their six translations to a single selector.
 * The choice is fixed in a static field when the class is initialized, so every property uses it
 * for the life of the process and later culture changes have no effect. Unsupported languages and
 * detection failures both fall back to English.
 */
namespace SelteDex;

/// <summary>Tiny localization helper (en, pt, es, fr, de, it, with English fallback).</summary>
public static class Localizer
{
    /// <summary>
    /// Set once on first use of the class and only ever holds "en", "pt", "es", "fr", "de" or "it",
    /// since Detect can return nothing else.
    /// </summary>
    private static readonly string Lang = Detect();

    private static string Detect()
    {
        // Catching everything here keeps the static field initializer from throwing, which would
        // otherwise make every later property access fail with a type initialization error.
        try
        {
            // The two-letter name drops the region, so pt-BR and pt-PT both give "pt" and share
            // one translation.
            var language = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLowerInvariant();
            // Any other language, e.g. "ja", maps to "en".
            return (language == "pt" || language == "es" || language == "fr" || language == "de" || language == "it") ? language : "en";
        }
        catch { return "en"; }
    }

    /// <summary>
    /// Arguments must come in the fixed order en, pt, es, fr, de, it, or a property shows the wrong
    /// language; the default arm covers "en".
    /// </summary>
    private static string T(string en, string pt, string es, string fr, string de, string it) =>
        Lang switch { "pt" => pt, "es" => es, "fr" => fr, "de" => de, "it" => it, _ => en };

    public static string WindowTitle => T("Install Devaron", "Instalar Devaron", "Instalar Devaron", "Installer Devaron", "Devaron installieren", "Installa Devaron");
    public static string BrandSub => T("Local development environment", "Ambiente de desenvolvimento local", "Entorno de desarrollo local", "Environnement de dev local", "Lokale Entwicklungsumgebung", "Ambiente di sviluppo locale");

    public static string InstallLocation => T("Install location", "Local de instalação", "Ubicación de instalación", "Emplacement d'installation", "Installationsort", "Percorso di installazione");
    public static string Browse => T("Browse", "Procurar", "Examinar", "Parcourir", "Durchsuchen", "Sfoglia");
    public static string DesktopShortcut => T("Create a desktop shortcut", "Criar atalho na área de trabalho", "Crear acceso directo en el escritorio", "Créer un raccourci sur le bureau", "Desktop-Verknüpfung erstellen", "Crea collegamento sul desktop");
    public static string StartMenuShortcut => T("Create a Start Menu shortcut", "Criar atalho no Menu Iniciar", "Crear acceso directo en el menú Inicio", "Créer un raccourci dans le menu Démarrer", "Startmenü-Verknüpfung erstellen", "Crea collegamento nel menu Start");
    public static string Install => T("Install", "Instalar", "Instalar", "Installer", "Installieren", "Installa");

    public static string Success => T("Installed successfully!", "Instalado com sucesso!", "¡Instalado correctamente!", "Installé avec succès !", "Erfolgreich installiert!", "Installato con successo!");
    public static string OpenApp => T("Open Devaron", "Abrir o Devaron", "Abrir Devaron", "Ouvrir Devaron", "Devaron öffnen", "Apri Devaron");
    public static string Close => T("Close", "Fechar", "Cerrar", "Fermer", "Schließen", "Chiudi");

    public static string InstallFailed => T("Couldn't install", "Não foi possível instalar", "No se pudo instalar", "Impossible d'installer", "Installation fehlgeschlagen", "Installazione non riuscita");
    public static string TryAgain => T("Try again", "Tentar de novo", "Intentar de nuevo", "Réessayer", "Erneut versuchen", "Riprova");

    public static string ChooseLocation => T("Choose an install location.", "Escolha um local de instalação.", "Elige una ubicación de instalación.", "Choisissez un emplacement d'installation.", "Wähle einen Installationsort.", "Scegli un percorso di installazione.");
    public static string Downloading => T("Downloading Devaron…", "Baixando o Devaron…", "Descargando Devaron…", "Téléchargement de Devaron…", "Devaron wird heruntergeladen…", "Download di Devaron…");
    public static string Extracting => T("Extracting files…", "Extraindo arquivos…", "Extrayendo archivos…", "Extraction des fichiers…", "Dateien werden entpackt…", "Estrazione dei file…");
    public static string Finalizing => T("Finishing…", "Finalizando…", "Finalizando…", "Finalisation…", "Wird abgeschlossen…", "Completamento…");
    /// <summary>
    /// Files and Remaining are bare words with no number placeholder.
    /// </summary>
    public static string Files => T("files", "arquivos", "archivos", "fichiers", "Dateien", "file");
    public static string Remaining => T("left", "restantes", "restantes", "restant", "übrig", "rimanenti");
}
