using System.Text;

namespace IxleZa
{
    /// <summary>
    /// Noms des fichiers de la bibliothèque, tels que les clients les cherchent
    /// </summary>
    public static class CaesarCipher
    {
        // Chaque lettre recule de shift places dans sa casse, en faisant le tour de l'alphabet ; les autres caractères restent
        public static string Decrypt(string text, int shift)
        {
            StringBuilder result = new StringBuilder(text.Length);

            foreach (char c in text)
            {
                char first = c >= 'a' && c <= 'z' ? 'a' : c >= 'A' && c <= 'Z' ? 'A' : '\0';

                result.Append(first == '\0' ? c : (char)(first + ((c - first - shift) % 26 + 26) % 26));
            }

            return result.ToString();
        }
    }
}
