using System;
using System.Linq;

public static class UtilsProd
{
    // En production, l'application construite est lancée par son launcher, qui lui passe cet argument
    private const string cLauncherArgument = "-launcher";

    public static bool IsProduction()
    {
        // Only an exact match counts; another casing or an attached value does not.
        return Environment.GetCommandLineArgs().Contains(cLauncherArgument);
    }
}
