/*
 * Holds the interface text of the setup wizard and the uninstaller in Portuguese, English and
 * Spanish, and returns the text for the active language. Resolve turns a requested language code,
 * or the system UI language, into one of pt, en or es. Use stores that result in Lang, which is
 * shared static state read by every later T call. T looks a key up in the private table, picks the
 * column that matches Lang and fills in {0}/{1} placeholders from its arguments. Use must run
 * before the first T call to get anything but English, because Lang starts as en.
 */
using System.Globalization;

namespace BelvoLix.Stub;

/// <summary>
/// The BelvoLix wizard's own messages. To translate the whole wizard, translate this
/// table — it is the one place the interface's text lives.
///
/// Sentences that embed a variable are written with {0}/{1} so the word order of each
/// language is respected.
/// </summary>
public static class Strings
{
    /// <summary>
    /// The active language for every T call. The private setter is only reached through Use, which
    /// passes the value through Resolve, so Lang always holds pt, en or es and T's switch never
    /// meets an unknown code. Because it is static, one Use call changes the language for the whole
    /// process, and any text already built with T keeps the old language.
    /// </summary>
    public static string Lang { get; private set; } = "en";

    /// <summary>
    /// Maps a requested language onto one of the three table columns. An exact code wins, after
    /// trimming and lowercasing. Anything else, such as null, "auto", "fr" or "pt-BR", falls back
    /// to the system UI language and uses it if that is Portuguese or Spanish, otherwise English.
    /// The method never returns anything outside pt, en and es.
    /// </summary>
    public static string Resolve(string? wanted)
    {
        // Null becomes "auto", which is not one of the three codes, so it takes the
        // system-language path below. The input is trimmed and lowercased first, so " PT " and
        // "Pt" both become "pt" and match on the next line. A longer tag such as "pt-br" does not
        // match here and is resolved from the system culture instead.
        var w = (wanted ?? "auto").Trim().ToLowerInvariant();
        // Only the three bare codes are accepted as an explicit choice. Any of them is returned
        // unchanged, whatever the system language is.
        if (w is "pt" or "en" or "es") return w;
        // TwoLetterISOLanguageName gives the same two letters for every regional variant of a
        // language, so Brazilian and European Portuguese both produce "pt", and every Spanish
        // locale produces "es". Worked example: a request for "fr" on a machine whose UI culture
        // is es-MX produces "es".
        var sys = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        // Every other system language, including English itself, ends on "en". This makes English
        // the fallback column whenever neither an explicit code nor the system language picks
        // Portuguese or Spanish.
        return sys is "pt" or "es" ? sys : "en";
    }

    /// <summary>
    /// Sets the language for all later T calls. UninstallFlow calls this with the command-line
    /// language first, then the language stored in the install log, then "auto", and only builds
    /// its caption after this call, so even the first message box is translated.
    /// </summary>
    public static void Use(string lang) => Lang = Resolve(lang);

    /// <summary>
    /// Returns the text for key in the active language, with {0}, {1} and so on replaced by args in
    /// order. Callers pass the values a sentence embeds, such as an application name or a path. For
    /// example, T("UninstDone", "Foo") in English gives "Foo was successfully removed from your
    /// computer."
    /// </summary>
    public static string T(string key, params object[] args)
    {
        // An unknown key returns the key itself instead of throwing, so a missing entry shows up
        // on screen as its raw key name. Lookup uses the dictionary's default comparer, which is
        // case-sensitive: "title" does not find "Title". In that case the caller's args are
        // ignored and never formatted.
        if (!Table.TryGetValue(key, out var t)) return key;
        // Any Lang other than pt or es reads the English column. Since Lang is always one of the
        // three codes, the default arm in practice means en.
        var pattern = Lang switch { "pt" => t.pt, "es" => t.es, _ => t.en };
        // With no args, the pattern is returned as it is and never passes through string.Format,
        // so braces in it are not parsed. With args, string.Format fills the placeholders and
        // ignores any extra arguments. Passing fewer arguments than the highest placeholder needs
        // throws a FormatException. For example, T("UninstLeft", "Foo") without the second value
        // throws, because that pattern uses {1}.
        return args.Length == 0 ? pattern : string.Format(pattern, args);
    }

    // (pt, en, es)
    private static readonly Dictionary<string, (string pt, string en, string es)> Table = new()
    {
        ["Title"]          = ("Instalação - {0}", "Setup - {0}", "Instalación - {0}"),
        ["UninstTitle"]    = ("Desinstalação - {0}", "Uninstall - {0}", "Desinstalación - {0}"),

        // Buttons
        ["Back"]           = ("< _Voltar", "< _Back", "< _Atrás"),
        ["Next"]           = ("_Avançar >", "_Next >", "_Siguiente >"),
        ["Install"]        = ("_Instalar", "_Install", "_Instalar"),
        ["Finish"]         = ("_Concluir", "_Finish", "_Finalizar"),
        ["Cancel"]         = ("Cancelar", "Cancel", "Cancelar"),
        ["Browse"]         = ("_Procurar...", "B_rowse...", "_Examinar..."),

        // Pages
        ["WelcomeTitle"]   = ("Bem-vindo ao assistente de instalação do {0}",
                              "Welcome to the {0} Setup Wizard",
                              "Bienvenido al asistente de instalación de {0}"),
        ["WelcomeText"]    = ("Este assistente irá instalar {0} versão {1} no seu computador.\n\n" +
                              "Recomenda-se fechar todos os outros aplicativos antes de continuar.\n\n" +
                              "Clique em Avançar para continuar ou em Cancelar para sair.",
                              "This will install {0} version {1} on your computer.\n\n" +
                              "It is recommended that you close all other applications before continuing.\n\n" +
                              "Click Next to continue, or Cancel to exit Setup.",
                              "Este asistente instalará {0} versión {1} en su equipo.\n\n" +
                              "Se recomienda cerrar todas las demás aplicaciones antes de continuar.\n\n" +
                              "Haga clic en Siguiente para continuar o en Cancelar para salir."),
        ["WelcomeUpgrade"] = ("A versão {0} já está instalada e será atualizada.",
                              "Version {0} is already installed and will be updated.",
                              "La versión {0} ya está instalada y será actualizada."),
        ["LicenseTitle"]   = ("Contrato de Licença", "License Agreement", "Acuerdo de Licencia"),
        ["LicenseSub"]     = ("Leia as seguintes informações importantes antes de continuar.",
                              "Please read the following important information before continuing.",
                              "Lea la siguiente información importante antes de continuar."),
        ["LicensePrompt"]  = ("Leia o Contrato de Licença a seguir. Você precisa aceitar os termos deste contrato antes de continuar a instalação.",
                              "Please read the following License Agreement. You must accept the terms of this agreement before continuing with the installation.",
                              "Lea el siguiente Acuerdo de Licencia. Debe aceptar los términos de este acuerdo antes de continuar con la instalación."),
        ["Accept"]         = ("Eu _aceito os termos do contrato", "I _accept the agreement", "_Acepto el acuerdo"),
        ["Decline"]        = ("Eu _não aceito os termos do contrato", "I _do not accept the agreement", "_No acepto el acuerdo"),

        ["DirTitle"]       = ("Escolha o local de destino", "Select Destination Location", "Seleccione la carpeta de destino"),
        ["DirSub"]         = ("Onde {0} deve ser instalado?", "Where should {0} be installed?", "¿Dónde debe instalarse {0}?"),
        ["DirText"]        = ("{0} será instalado na pasta a seguir.\n\nPara continuar, clique em Avançar. " +
                              "Para escolher outra pasta, clique em Procurar.",
                              "Setup will install {0} into the following folder.\n\nTo continue, click Next. "+
                              "If you would like to select a different folder, click Browse.",
                              "{0} se instalará en la siguiente carpeta.\n\nPara continuar, haga clic en Siguiente. " +
                              "Si desea otra carpeta, haga clic en Examinar."),
        ["Space"]          = ("Espaço necessário: {0}    Disponível: {1}",
                              "Required disk space: {0}    Available: {1}",
                              "Espacio requerido: {0}    Disponible: {1}"),
        ["DirEmpty"]       = ("Informe uma pasta de destino.", "You must enter a folder path.", "Debe indicar una carpeta."),
        ["DirInvalid"]     = ("A pasta informada não é válida:\n{0}", "The folder path is not valid:\n{0}", "La carpeta indicada no es válida:\n{0}"),
        ["DirExists"]      = ("A pasta\n\n{0}\n\njá existe e não está vazia. Deseja instalar nessa pasta mesmo assim?",
                              "The folder\n\n{0}\n\nalready exists and is not empty. Would you like to install to that folder anyway?",
                              "La carpeta\n\n{0}\n\nya existe y no está vacía. ¿Desea instalar en esa carpeta de todos modos?"),
        ["DiskLow"]        = ("Não há espaço livre suficiente no disco. São necessários {0}.\n\nDeseja continuar mesmo assim?",
                              "There is not enough free disk space. {0} is required.\n\nDo you want to continue anyway?",
                              "No hay suficiente espacio libre en el disco. Se requieren {0}.\n\n¿Desea continuar de todos modos?"),
        ["PickFolder"]     = ("Escolha a pasta de instalação", "Select the installation folder", "Seleccione la carpeta de instalación"),

        ["CompTitle"]      = ("Selecione os componentes", "Select Components", "Seleccione los componentes"),
        ["CompSub"]        = ("Quais componentes devem ser instalados?", "Which components should be installed?", "¿Qué componentes deben instalarse?"),
        ["CompText"]       = ("Marque os componentes que deseja instalar e desmarque os que não deseja. " +
                              "Clique em Avançar para continuar.",
                              "Select the components you want to install; clear the components you do not want to install. " +
                              "Click Next when you are ready to continue.",
                              "Marque los componentes que desea instalar y desmarque los que no. " +
                              "Haga clic en Siguiente para continuar."),
        ["CompNone"]       = ("Selecione pelo menos um componente.", "Please select at least one component.", "Seleccione al menos un componente."),
        ["Required"]       = ("(obrigatório)", "(required)", "(obligatorio)"),

        ["TasksTitle"]     = ("Tarefas adicionais", "Select Additional Tasks", "Tareas adicionales"),
        ["TasksSub"]       = ("Quais tarefas adicionais devem ser executadas?", "Which additional tasks should be performed?", "¿Qué tareas adicionales deben realizarse?"),
        ["TasksText"]      = ("Selecione as tarefas adicionais que devem ser executadas durante a instalação do {0} e clique em Avançar.",
                              "Select the additional tasks you would like Setup to perform while installing {0}, then click Next.",
                              "Seleccione las tareas adicionales que deben realizarse durante la instalación de {0} y haga clic en Siguiente."),
        ["DesktopGroup"]   = ("Atalhos adicionais:", "Additional shortcuts:", "Accesos directos adicionales:"),
        ["DesktopTask"]    = ("Criar atalho na Área de Trabalho para {0}", "Create a desktop shortcut for {0}", "Crear un acceso directo en el escritorio para {0}"),

        ["ReadyTitle"]     = ("Pronto para instalar", "Ready to Install", "Listo para instalar"),
        ["ReadySub"]       = ("O assistente está pronto para instalar {0} no seu computador.",
                              "Setup is now ready to begin installing {0} on your computer.",
                              "El asistente está listo para instalar {0} en su equipo."),
        ["ReadyText"]      = ("Clique em Instalar para continuar ou em Voltar para revisar ou alterar alguma configuração.",
                              "Click Install to continue with the installation, or click Back if you want to review or change any settings.",
                              "Haga clic en Instalar para continuar o en Atrás para revisar o cambiar alguna configuración."),
        ["SumDir"]         = ("Local de destino:", "Destination location:", "Carpeta de destino:"),
        ["SumGroup"]       = ("Pasta do Menu Iniciar:", "Start Menu folder:", "Carpeta del menú Inicio:"),
        ["SumComp"]        = ("Componentes selecionados:", "Selected components:", "Componentes seleccionados:"),
        ["SumTasks"]       = ("Tarefas adicionais:", "Additional tasks:", "Tareas adicionales:"),
        ["SumMode"]        = ("Instalação para:", "Install for:", "Instalar para:"),
        ["ModeAll"]        = ("todos os usuários", "all users", "todos los usuarios"),
        ["ModeUser"]       = ("somente o usuário atual", "current user only", "solo el usuario actual"),

        ["InstTitle"]      = ("Instalando", "Installing", "Instalando"),
        ["InstSub"]        = ("Aguarde enquanto {0} é instalado no seu computador.",
                              "Please wait while Setup installs {0} on your computer.",
                              "Espere mientras se instala {0} en su equipo."),

        ["FinishTitle"]    = ("Concluindo o assistente de instalação do {0}",
                              "Completing the {0} Setup Wizard",
                              "Completando el asistente de instalación de {0}"),
        ["FinishText"]     = ("{0} foi instalado no seu computador. O aplicativo pode ser iniciado pelos atalhos instalados.\n\n" +
                              "Clique em Concluir para sair.",
                              "Setup has finished installing {0} on your computer. The application may be launched by selecting the installed shortcuts.\n\n" +
                              "Click Finish to exit Setup.",
                              "{0} se ha instalado en su equipo. Puede iniciar la aplicación desde los accesos directos instalados.\n\n" +
                              "Haga clic en Finalizar para salir."),
        ["Launch"]         = ("Executar {0}", "Launch {0}", "Ejecutar {0}"),

        ["status.preparing"]  = ("Preparando a instalação...", "Preparing to install...", "Preparando la instalación..."),
        ["status.closing"]    = ("Fechando aplicativos...", "Closing applications...", "Cerrando aplicaciones..."),
        ["status.files"]      = ("Extraindo arquivos...", "Extracting files...", "Extrayendo archivos..."),
        ["status.uninstaller"]= ("Criando o desinstalador...", "Creating uninstaller...", "Creando el desinstalador..."),
        ["status.shortcuts"]  = ("Criando atalhos...", "Creating shortcuts...", "Creando accesos directos..."),
        ["status.registry"]   = ("Registrando o aplicativo...", "Registering the application...", "Registrando la aplicación..."),
        ["status.running"]    = ("Executando: {0}", "Running: {0}", "Ejecutando: {0}"),
        ["status.removing"]   = ("Removendo arquivos...", "Removing files...", "Eliminando archivos..."),
        ["status.done"]       = ("Concluído.", "Done.", "Completado."),

        ["CancelAsk"]      = ("A instalação não está concluída. Se sair agora, o programa não será instalado.\n\nDeseja sair da instalação?",
                              "Setup is not complete. If you exit now, the program will not be installed.\n\nExit Setup?",
                              "La instalación no se ha completado. Si sale ahora, el programa no se instalará.\n\n¿Desea salir de la instalación?"),
        ["FileError"]      = ("Erro ao gravar:\n{0}\n\n{1}\n\nAnular cancela a instalação, Repetir tenta de novo e Ignorar pula este item (não recomendado).",
                              "An error occurred while writing:\n{0}\n\n{1}\n\nAbort cancels the installation, Retry tries again and Ignore skips this item (not recommended).",
                              "Error al escribir:\n{0}\n\n{1}\n\nAnular cancela la instalación, Reintentar lo intenta de nuevo y Omitir salta este elemento (no recomendado)."),
        ["AppsRunning"]    = ("Os seguintes aplicativos estão usando arquivos que precisam ser atualizados:\n\n{0}\n\nDeseja fechá-los automaticamente? (Escolha Não para continuar sem fechar.)",
                              "The following applications are using files that need to be updated:\n\n{0}\n\nClose them automatically? (Choose No to continue without closing.)",
                              "Las siguientes aplicaciones usan archivos que deben actualizarse:\n\n{0}\n\n¿Desea cerrarlas automáticamente? (Elija No para continuar sin cerrarlas.)"),
        ["AppsStill"]      = ("Alguns aplicativos não puderam ser fechados.", "Some applications could not be closed.", "Algunas aplicaciones no pudieron cerrarse."),

        ["Failed"]         = ("A instalação falhou:\n\n{0}", "Setup failed:\n\n{0}", "La instalación falló:\n\n{0}"),
        ["Cancelled"]      = ("A instalação foi cancelada. Nenhuma alteração permanente foi feita.",
                              "Setup was cancelled.", "La instalación fue cancelada."),
        ["Corrupt"]        = ("O instalador está corrompido ou incompleto ({0}). Baixe-o novamente.",
                              "The setup file is corrupted or incomplete ({0}). Please download it again.",
                              "El instalador está dañado o incompleto ({0}). Descárguelo de nuevo."),
        ["NoPayload"]      = ("Este é o motor do BelvoLix e não contém nenhum aplicativo.\nUse o BelvoLix para gerar um instalador.",
                              "This is the BelvoLix engine and contains no application.\nUse BelvoLix to build an installer.",
                              "Este es el motor de BelvoLix y no contiene ninguna aplicación.\nUse BelvoLix para generar un instalador."),
        ["NeedAdmin"]      = ("Esta instalação precisa de privilégios de administrador e a permissão não foi concedida.",
                              "This installation requires administrative privileges, which were not granted.",
                              "Esta instalación requiere privilegios de administrador, que no fueron concedidos."),

        ["LangTitle"]      = ("Idioma da instalação", "Setup Language", "Idioma de instalación"),
        ["LangPrompt"]     = ("Selecione o idioma a ser usado durante a instalação:",
                              "Select the language to use during the installation:",
                              "Seleccione el idioma que se usará durante la instalación:"),
        ["OK"]             = ("OK", "OK", "Aceptar"),

        ["UninstShortcut"] = ("Desinstalar {0}", "Uninstall {0}", "Desinstalar {0}"),
        ["UninstAsk"]      = ("Tem certeza de que deseja remover completamente {0} e todos os seus componentes?",
                              "Are you sure you want to completely remove {0} and all of its components?",
                              "¿Está seguro de que desea eliminar completamente {0} y todos sus componentes?"),
        ["UninstRunning"]  = ("Removendo {0} do seu computador...", "Removing {0} from your computer...", "Eliminando {0} de su equipo..."),
        ["UninstDone"]     = ("{0} foi removido do seu computador.", "{0} was successfully removed from your computer.", "{0} se ha eliminado de su equipo."),
        ["UninstLeft"]     = ("{0} foi removido, mas alguns itens não puderam ser apagados e devem ser removidos manualmente:\n\n{1}",
                              "{0} was removed, but some items could not be deleted and must be removed manually:\n\n{1}",
                              "{0} se eliminó, pero algunos elementos no pudieron borrarse y deben eliminarse manualmente:\n\n{1}"),
        ["UninstReboot"]   = ("Alguns arquivos em uso serão removidos ao reiniciar o computador.",
                              "Some files in use will be removed when the computer restarts.",
                              "Algunos archivos en uso se eliminarán al reiniciar el equipo."),
        ["UninstNoLog"]    = ("Não foi encontrado o registro de desinstalação em:\n{0}\n\nA desinstalação não pode continuar.",
                              "The uninstall log was not found in:\n{0}\n\nUninstall cannot continue.",
                              "No se encontró el registro de desinstalación en:\n{0}\n\nLa desinstalación no puede continuar."),
        ["UninstFailed"]   = ("A desinstalação falhou:\n\n{0}", "Uninstall failed:\n\n{0}", "La desinstalación falló:\n\n{0}"),
    };
}
