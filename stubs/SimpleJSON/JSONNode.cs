// Stand-in of the SimpleJSON library, which no package registry serves: only the members that the scripts call,
// the parsing handed on to System.Text.Json.
using System.Linq;
using System.Text.Json;

namespace SimpleJSON
{
    public class JSONNode
    {
        private readonly JsonElement mElement;

        private JSONNode(JsonElement pElement)
        {
            mElement = pElement;
        }

        public static JSONNode Parse(string pJson)
        {
            return new JSONNode(JsonSerializer.Deserialize<JsonElement>(pJson));
        }

        // Une clé absente donne un nœud vide, égal à null
        public JSONNode this[string pKey]
        {
            get { return new JSONNode(mElement.ValueKind == JsonValueKind.Object && mElement.TryGetProperty(pKey, out JsonElement lValue) ? lValue : default); }
        }

        // Sur un objet, la valeur de rang pIndex
        public JSONNode this[int pIndex]
        {
            // Here an array index out of range throws, as does any int index on a string or number
            // node; SimpleJSON gives a null-equal node instead.
            get { return new JSONNode(mElement.ValueKind == JsonValueKind.Array ? mElement[pIndex] : mElement.EnumerateObject().ElementAt(pIndex).Value); }
        }

        public int Count
        {
            get { return mElement.ValueKind == JsonValueKind.Array ? mElement.GetArrayLength() : mElement.ValueKind == JsonValueKind.Object ? mElement.EnumerateObject().Count() : 0; }
        }

        public bool AsBool
        {
            get { return bool.TryParse((string)this, out bool lValue) && lValue; }
        }

        public static implicit operator string(JSONNode pNode)
        {
            if (pNode == null)
            {
                return null;
            }
            return pNode.mElement.ValueKind == JsonValueKind.String ? pNode.mElement.GetString() : pNode.mElement.GetRawText();
        }

        public static bool operator ==(JSONNode pNode, object pOther)
        {
            if (pOther == null)
            {
                return (object)pNode == null || pNode.mElement.ValueKind == JsonValueKind.Undefined || pNode.mElement.ValueKind == JsonValueKind.Null;
            }
            return ReferenceEquals(pNode, pOther);
        }

        public static bool operator !=(JSONNode pNode, object pOther)
        {
            return !(pNode == pOther);
        }

        public override bool Equals(object pOther)
        {
            return this == pOther;
        }

        public override int GetHashCode()
        {
            return mElement.GetHashCode();
        }
    }
}
