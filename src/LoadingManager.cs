// L'écran de chargement : le texte qu'il affiche, et si des téléchargements sont en cours
public static class LoadingManager
{
    public static bool isDownloading;
    public static string Info { get; private set; }

    public static void SetInfo(string pInfo)
    {
        // Program prints Info only when it differs from the last printed text.
        Info = pInfo;
    }
}
