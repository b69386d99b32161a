using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace IxleZa
{
    /// <summary>
    /// Dictionnaire des messages de la pipe et de l'API : clés texte, valeurs texte ou dictionnaire imbriqué
    /// </summary>
    public class Md_Dictionnary : Dictionary<string, object>
    {
        public Md_Dictionnary()
        {
        }

        // Lecture d'un JSON : chaque objet imbriqué devient un Md_Dictionnary, toute autre valeur son texte
        // un JSON mal formé lève une exception
        protected Md_Dictionnary(string json)
            : this(JsonConvert.DeserializeObject<JObject>(json, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None }))
        {
        }

        private Md_Dictionnary(JObject jsonObject)
        {
            foreach (JProperty property in jsonObject.Properties())
            {
                JToken token = property.Value;

                if (token is JObject subObject)
                {
                    Add(property.Name, new Md_Dictionnary(subObject));
                }
                else
                {
                    Add(property.Name, token.Type == JTokenType.String ? (string)token : token.Type == JTokenType.Null ? null : token.ToString(Formatting.None));
                }
            }
        }

        // Valeur texte (tout sauf un objet imbriqué)
        public bool TryGetValueAsString(string key, out string value)
        {
            value = null;

            if (!TryGetValue(key, out object obj) || obj is Md_Dictionnary)
            {
                return false;
            }

            value = obj?.ToString();
            return true;
        }

        // Valeur objet imbriqué
        public bool TryGetValueAsDictionary(string key, out Md_Dictionnary value)
        {
            TryGetValue(key, out object obj);
            value = obj as Md_Dictionnary;
            return value != null;
        }
    }

    // Réponse du service écrite au client de la pipe
    public class Md_Response_Dictionnary : Md_Dictionnary
    {
    }

    // Réponse de l'API de licence (structures JSON non fixes)
    public class Md_Read_HTTPS_Dictionnary : Md_Dictionnary
    {
        public Md_Read_HTTPS_Dictionnary(string json) : base(json)
        {
        }
    }

    // Message d'un client lu dans la pipe
    public class Md_Message_Dictionnary : Md_Dictionnary
    {
        public Md_Message_Dictionnary(string message) : base(message)
        {
        }
    }

    // Nom de fichier > contenu, écrit en un fichier gzip chacun
    public class File_Write_GZ_Dictionnary : Dictionary<string, Md_Dictionnary>
    {
    }
}
