/*
 * GetAllStyles parses styles.json at each call into one Style per top-level entry and keeps only
 * the entry's value, dropping the style's name. GetAllValues turns that style's values into
 * strings in order.
 */
using SimpleJSON;
using System.Collections.Generic;
using System.IO;

// Un style de l'application : styles.json associe à chaque nom de style ses valeurs
public class Style
{
    private const string cStylesFile = "styles.json";

    private readonly JSONNode mValues;

    private Style(JSONNode pValues)
    {
        mValues = pValues;
    }

    public static List<Style> GetAllStyles()
    {
        List<Style> lStyles = new List<Style>();
        JSONNode lNodes = JSONNode.Parse(File.ReadAllText(cStylesFile));
        for (int i = 0; i < lNodes.Count; i++)
        {
            lStyles.Add(new Style(lNodes[i]));
        }
        return lStyles;
    }

    public List<string> GetAllValues()
    {
        List<string> lValues = new List<string>();
        for (int i = 0; i < mValues.Count; i++)
        {
            lValues.Add(mValues[i]);
        }
        return lValues;
    }
}
