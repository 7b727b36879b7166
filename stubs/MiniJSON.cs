// Stand-in for the outside MiniJSON library, written for this project: jsonDecode hands on to
// Newtonsoft.Json and gives a Hashtable for an object, an ArrayList for an array, strings, numbers,
// bools and null as they are, and null for text that is not JSON.
using System.Collections;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public class MiniJSON
{
    public static object jsonDecode(string json)
    {
        if (json == null)
            return null;
        try
        {
            using (JsonTextReader reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None })
            {
                JToken token = JToken.ReadFrom(reader);
                return reader.Read() ? null : Convert(token);
            }
        }
        catch (JsonReaderException)
        {
            return null;
        }
    }

    private static object Convert(JToken token)
    {
        switch (token.Type)
        {
            case JTokenType.Object:
                Hashtable table = new Hashtable();
                foreach (JProperty property in ((JObject)token).Properties())
                    table[property.Name] = Convert(property.Value);
                return table;
            case JTokenType.Array:
                ArrayList list = new ArrayList();
                foreach (JToken item in token)
                    list.Add(Convert(item));
                return list;
            default:
                return ((JValue)token).Value;
        }
    }
}
