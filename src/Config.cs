/*
 * Reads config.json again at every call, without caching. Module switches and the department codes
 * both sit under "modules", and the extra URLs sit under "urls". A missing key or file gives a
 * null node, hence the caller's default or an empty list.
 */
using SimpleJSON;
using System.Collections.Generic;
using System.IO;

// Réglages de l'application (config.json du dossier courant ; absent, il se lit vide)
public static class Config
{
    private const string cConfigFile = "config.json";
    private const string cModulesKey = "modules";
    private const string cUrlsKey = "urls";
    private const string cDptLandmarksKey = "dptLandmarks";

    private static JSONNode Load()
    {
        return JSONNode.Parse(File.Exists(cConfigFile) ? File.ReadAllText(cConfigFile) : "{}");
    }

    /// <summary>
    /// Takes array items, or object values in order; a node that is neither has Count 0 and gives
    /// an empty list.
    /// </summary>
    private static List<string> ToList(JSONNode pNode)
    {
        List<string> lValues = new List<string>();
        for (int i = 0; i < pNode.Count; i++)
        {
            lValues.Add(pNode[i]);
        }
        return lValues;
    }

    public static bool GetModuleActivation(string pName, bool pDefault)
    {
        JSONNode lModule = Load()[cModulesKey][pName];
        // A present key that is not a boolean, such as "yes", gives false through AsBool, not
        // pDefault.
        return lModule == null ? pDefault : lModule.AsBool;
    }

    public static List<string> GetURLs()
    {
        return ToList(Load()[cUrlsKey]);
    }

    public static class Modules
    {
        // Les codes des départements dont on télécharge les repères
        public static string[] GetDptLandmarks()
        {
            return ToList(Load()[cModulesKey][cDptLandmarksKey]).ToArray();
        }
    }
}
