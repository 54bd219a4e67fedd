using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace Zensania.Utils
{
    /// <summary>
    /// Скрытые настройки: значения хранятся так, как заданы
    /// </summary>
    class Cryconf
    {
        Dictionary<string, string> values = new Dictionary<string, string>();

        public string this[string name]
        {
            get
            {
                string value;
                return values.TryGetValue(name, out value) ? value : null;
            }
            set { values[name] = value; }
        }
    }

    /// <summary>
    /// Настройки; дополняются из файла conf.xml
    /// </summary>
    class Conf : Cryconf
    {
        /// <summary>Каждый дочерний элемент корня задает значение со своим именем</summary>
        public void LoadFromFile(string path)
        {
            if(!File.Exists(path))
                return;

            XmlDocument doc = new XmlDocument();
            doc.Load(path);
            foreach(XmlNode node in doc.DocumentElement.ChildNodes)
                if(node is XmlElement)
                    this[node.Name] = node.InnerText;
        }
    }
}
