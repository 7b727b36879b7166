/*
 * Reads an XML TextAsset from Resources under data/ and passes each ROW child of the ROWDATA root
 * to the virtual DataToMyClass, which subclasses override to store the rows.
 */
using UnityEngine;
using System.Xml;

namespace UnityFramework
{
public class DataBasicXml{
	
	public string PathURL = "";

    public DataBasicXml()
    {

    }
	
	public void GetXmlFromPath(string xmlpath){

		LoadAndGetXml (xmlpath);
    }

	private void LoadAndGetXml(string xmlpath){

		string str = string.Empty;
		XmlDocument xml = new XmlDocument();
		var obj = Resources.Load("data/" + xmlpath, typeof(TextAsset));
        // A missing asset returns silently, so no rows are delivered.
        if (obj == null) return;
        str = obj.ToString ();
		xml.LoadXml (str);

		GetXmlNode (xml);
	}

	private void GetXmlNode(XmlDocument xml){
		
		XmlNode node = xml.SelectSingleNode("ROWDATA");
		
		XmlNodeList nodelist = node.ChildNodes;
		for (int i = 0; i< nodelist.Count; i++)
		{
			XmlNode rowNode = nodelist[i];
			
			if (rowNode.Name == "ROW")
			{
				DataToMyClass(rowNode);
			}
		}
	}

	protected virtual void DataToMyClass(XmlNode childxml){}
}
}
