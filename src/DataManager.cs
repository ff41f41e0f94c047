/*
 * A lazily created singleton. GetAllNode parses data.json anew at each call into one DataNode per
 * top-level entry (array items, or object values in order); unlike config.json, a missing file
 * makes File.ReadAllText throw.
 */
using SimpleJSON;
using System.Collections.Generic;
using System.IO;

public class DataManager
{
    private const string cDataFile = "data.json";

    private static DataManager mInstance;
    public static DataManager GetInstance()
    {
        if (mInstance == null)
        {
            mInstance = new DataManager();
        }
        return mInstance;
    }

    // Les nœuds de data.json, dans le dossier courant
    public List<DataNode> GetAllNode()
    {
        List<DataNode> lNodes = new List<DataNode>();
        JSONNode lData = JSONNode.Parse(File.ReadAllText(cDataFile));
        for (int i = 0; i < lData.Count; i++)
        {
            lNodes.Add(new DataNode(lData[i]));
        }
        return lNodes;
    }
}
