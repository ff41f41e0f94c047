using SimpleJSON;

// Un nœud des données de l'application (data.json) : son contenu donne "images", "medias", "video" et "pdf"
public class DataNode
{
    private const string cIdKey = "id";
    private const string cNameKey = "name";
    private const string cContentKey = "content";

    public string Id { get; private set; }
    public string Name { get; private set; }
    public JSONNode ContentNode { get; private set; }

    public DataNode(JSONNode pNode)
    {
        Id = pNode[cIdKey];
        Name = pNode[cNameKey];
        // Id and Name go through the string conversion. The content stays a node, so its keys can
        // be looked up later.
        ContentNode = pNode[cContentKey];
    }
}
