using Microsoft.Win32.SafeHandles;
using System;
using System.Diagnostics;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;

namespace IxleZa
{
    /// <summary>
    /// Etat de la licence du badge connecté
    /// </summary>
    public class Authorization
    {
        // Exécutables servis par la pipe : EC5.exe EC5Verif.exe EC5Modif.exe et le pilote (Galrevan_Pilote.exe)
        private static readonly string[] _processAllowed = { "EC5", "EC5Verif", "EC5Modif", "Galrevan_Pilote" };

        // Logiciel qui utilise la licence
        private string _softwareUse;

        // Minutes entre deux rafraichissements, heures de vie de la licence
        public int Refresh { get; set; }
        public int Lifetime { get; set; }

        // Date de départ du compteur de rafraichissement
        public DateTime dateBeginCpt { get; set; }

        public string Badge { get; set; }
        public string Guid { get; set; }
        public string Key { get; set; }
        public string Token { get; set; }
        public string LstTkn { get; set; }
        public string ModeExam { get; set; }
        public string OrderRead { get; set; }

        // Accès aux logiciels dans l'abonnement
        public int AccesPoutr { get; set; }
        public int AccesStructur { get; set; }
        public int AccesAssembl { get; set; }
        public int AccesEole { get; set; }
        public int AccesMob { get; set; }

        // Limite d'accès : 2 simultanés, 1 journaliers, 0 non définie
        public int MaxPoutr { get; set; }
        public int MaxStructur { get; set; }
        public int MaxAssembl { get; set; }
        public int MaxEole { get; set; }
        public int MaxMob { get; set; }

        // Dernière réponse acceptée de l'API, et réponse de la bibliothèque
        public Md_Response_Dictionnary AuthDictionnary { get; set; }
        public Md_Response_Dictionnary Library { get; set; }

        public Authorization()
        {
            Clean();
        }

        // Remise à l'état de départ
        public void Clean()
        {
            Refresh = 30;
            Lifetime = 36;
            dateBeginCpt = default(DateTime);
            Badge = Guid = Key = Token = LstTkn = ModeExam = OrderRead = "";
            AccesPoutr = AccesStructur = AccesAssembl = AccesEole = AccesMob = 0;
            MaxPoutr = MaxStructur = MaxAssembl = MaxEole = MaxMob = 0;
            AuthDictionnary = null;
            Library = null;
            ResetSoftwareUse();
        }

        // Badge et clé donnés par l'utilisateur dans le message GetAuth
        public void DefineAuth(Md_Dictionnary message)
        {
            message.TryGetValueAsString("Badge", out string badge);
            message.TryGetValueAsString("Key", out string key);

            Badge = badge ?? "";
            Key = key ?? "";
        }

        public bool BadgeDefine()
        {
            return !string.IsNullOrEmpty(Badge);
        }

        public string GetBadge()
        {
            return Badge;
        }

        // La clé tant que l'API n'a pas donné de guid, ensuite le guid
        public string GetAuthorization()
        {
            return string.IsNullOrEmpty(Key) ? Guid : Key;
        }

        // La licence ouvre-t-elle ce logiciel ?
        public bool SoftwareAcces(string software)
        {
            switch (software.ToLowerInvariant())
            {
                case "poutr": return AccesPoutr > 0;
                case "structur": return AccesStructur > 0;
                case "assembl": return AccesAssembl > 0;
                case "eole": return AccesEole > 0;
                case "mob": return AccesMob > 0;
                default: return false;
            }
        }

        // Le client lit le logiciel utilisé dans la réponse Define
        public void UpdateSoftwareUse(string software)
        {
            _softwareUse = software;

            if (AuthDictionnary != null)
            {
                AuthDictionnary["SoftwareUse"] = software;
            }
        }

        public string GetSoftwareUse()
        {
            return _softwareUse;
        }

        public bool SoftwareDefine()
        {
            return !string.IsNullOrEmpty(_softwareUse);
        }

        public void ResetSoftwareUse()
        {
            _softwareUse = "";
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint clientProcessId);

        // La pipe ne sert que les exécutables de la liste (Windows uniquement)
        public static bool ProcessAllowed(NamedPipeServerStream server, ref string logStr)
        {
            if (!GetNamedPipeClientProcessId(server.SafePipeHandle, out uint processId))
            {
                logStr += "Processus client inconnu : refusé.\n";
                return false;
            }

            string processName = Process.GetProcessById((int)processId).ProcessName;
            bool allowed = _processAllowed.Contains(processName, StringComparer.OrdinalIgnoreCase);

            logStr += $"Processus connecté : {processName} ({processId}) {(allowed ? "servi" : "refusé")}.\n";
            return allowed;
        }
    }
}
