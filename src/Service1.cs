using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Threading;
using System.IO.Pipes;
using System.IO;
using System.IO.Compression;


namespace IxleZa
{
    public class Service1 : ServiceBase
    {
        private Task _serverTask;
        private Task _periodicTask;
        private CancellationTokenSource _globalCts;
        private CancellationTokenSource _pauseCts;

        // Etat de l'authorisation
        private Authorization _authorization;

        // Nombre de tentative de mise à jour automatique des licence
        private int _cptNoSync;

        // Chemin du pilote
        private string _pilotePath;

        private IContainer components;


        public Service1()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            // Chemin :
            _pilotePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Galrevan_Pilote.exe");

            _authorization = new Authorization();

            _globalCts = new CancellationTokenSource();
            // The token source must exist before the server task starts. Periodic tasks started
            // later also read _globalCts.Token.
            _serverTask = Task.Run(() => StartPipeServerAsync(_globalCts.Token));
        }

        protected override void OnStop()
        {
            // Both sources are cancelled before waiting. The periodic task leaves its loop on
            // TaskCanceledException, so its Wait returns.
            _globalCts?.Cancel();
            _pauseCts?.Cancel();
            _serverTask?.Wait();
            _periodicTask?.Wait();
        }

        /// <summary>
        /// La tache périodique qui fait l'éxécution programmée des request et la veirification locale de la validité de la licence 
        /// </summary>
        /// <param name="globalToken"></param>
        /// <returns></returns>
        private async Task StartPeriodicTaskAsync(CancellationToken globalToken, CancellationToken pauseToken)
        {
            // la tache principale périodique est indépendante, liée uniquement
            // - à la durée de validité et la durée de refresh de la clé de licence //


            // Annulation pour la pause ou le stop de la tache périodique
            using (var cts = CancellationTokenSource.CreateLinkedTokenSource(globalToken, pauseToken))
            {
                // refresh 30 mins
                int refresh = _authorization.Refresh;
                // durée de vie 36 heures
                int lifetime = _authorization.Lifetime;

                // Refresh (in minutes) and Lifetime (in hours) were copied into locals above.
                // Values changed later by AskAuthApi only apply in the next run of this task.
                _cptNoSync = 0;

                // dates de calcul du refresh
                // instant de la date UTC du serveur
                _authorization.dateBeginCpt = DateTime.UtcNow;

                // 36 - 0.5 = 35.5h > si date courante dépasse cette date alors >> component: AskAPI
                // date refresh >> DateTime payload en t-30mins
                var dateStartCpt = _authorization.dateBeginCpt.AddHours(lifetime);



                // The deadline is Lifetime hours minus two refresh periods after start. Example:
                // 36 h and 30 min give 35 h. Past it, the license is cleaned instead of refreshed.
                dateStartCpt = dateStartCpt.AddMinutes(-2 * refresh);

                // marquage de l'heure courante (relative c à d PC local) utilisée pour les calculs de pauseToken.IsCancellationRequested dans la boucle
                _ = _authorization.dateBeginCpt;

                // The loop ends when the service stops (global token), when FreeKey or GetAuth
                // cancel the pause token, or when the loop cancels the linked source itself below.
                while (!cts.IsCancellationRequested)
                {
                    // The first check runs one full refresh period after start, and the pilot
                    // executable is started on every tick. A TaskCanceledException from the delay
                    // leaves the loop.
                    try
                    {
                        // On attend l'expiration du compteur de fréquence de mise à jour (30mins)
                        // si la tache n'a pas été annulée avant
                        await Task.Delay(TimeSpan.FromMinutes(refresh), cts.Token);

                        // => temps de recherche d'apparition / réapparition de badge au guichet démarrage du programme pilote
                        Process.Start(_pilotePath);


                        // La date du compteur périod n'a pas expiré : lancement de l'action de vérification de la requête à l'API
                        if (DateTime.UtcNow < dateStartCpt)
                        {
                            // Ru soft declare
                            if (_authorization.SoftwareDefine() == true)
                            {
                                // ResetSoftwareUse is reached in AskAuthApi only for an accepted
                                // response, so a software still declared after this call counts as
                                // an unsynchronized tick. Only the global token is passed, so a
                                // pause does not cancel this call through its token.
                                await AskAuthApi(globalToken);

                                // Réinitialisation du compteur de vérification de la requête uquand elle a eu lieu ou non
                                // l'important est que la fréquence soit respectée pour qu'après 12h on soit
                                // certain que l'on a pas utilisé le web pour rien
                                if (_authorization.SoftwareDefine() == true)
                                {
                                    // Le logiciel est toujours déclaré : la requête n'a pas été prise en compte
                                    _cptNoSync += 1;
                                }
                                else
                                {
                                    // On est sûr que l'on a utilisé réellement l'API
                                    _cptNoSync = 0;
                                    // Only an accepted sync restarts the counter and moves the
                                    // deadline.
                                    _authorization.dateBeginCpt = DateTime.UtcNow;
                                    dateStartCpt = _authorization.dateBeginCpt.AddHours(lifetime);
                                }
                            }
                            else
                            {
                                // on conserve l'action pour d'autres soft : on décompte sans remettre le compteur à zéro
                                _cptNoSync += 1;
                            }

                            // on ne veut pas spammer le web, si 12h sont passées sans avoir utilisé de logiciel on sort
                            if (_cptNoSync >= (lifetime * 60 / refresh))
                            {
                                // The threshold is lifetime * 60 / refresh ticks, using integer
                                // division. Example: 36 h and 30 min give 72 ticks, i.e. 36 h
                                // without an accepted sync.
                                _cptNoSync = 0;
                                
                                _authorization.Clean();

                                // Cancelling the linked source makes the while condition fail, so
                                // the task ends after this tick. A new task only starts on the
                                // next GetAuth.
                                cts?.Cancel();

                                continue;
                            }
                        }
                        else
                        {
                            // La durée de vie de la licence est dépassée : on libère la clé
                            _authorization.Clean();

                            // Same effect here: the task ends once the deadline has passed.
                            cts?.Cancel();
                        }



                    }
                    // Pause sans latence
                    // annulation de la tache pendant le Task.Delay
                    catch (TaskCanceledException)
                    {
                        // la tache sera annulée si l'on fait le stop du service
                        // ou une pause quand la clé est libérée
                        break;
                    }
                    // Bug dans la tache
                    catch (Exception ex)
                    {
                        // Any other failure is logged, and the loop carries on with the next
                        // delay.
                        Utils.Log($"Exception actualisation automatique des licences : {ex}");
                    }
                }
            }
        }

        /// <summary>
        /// Action de vérification de la requête à l'API pour l'utilisation du logiciel.
        /// Le logiciel peut être demandé par différentes fonction : Démarrage du pilote au guichet - libération manuelle de licence - action de la tâche périodique
        /// </summary>
        /// <returns></returns>
        public async Task AskUseBeforeFreeKey()
        {
            if (_authorization.SoftwareDefine())
            {
                // un logiciel utilise ou a utilisé la licence
                // on marque sa dernière utilisation ou son utilisation préalable
                Md_Dictionnary jsonDictionary = new Md_Dictionnary()
            {
                { "FreeKey", _authorization.GetBadge() },
                { "Authorization", _authorization.GetAuthorization()},
                { "SoftwareUse", _authorization.GetSoftwareUse()}
            };



                await Utils.AskServiceApi(jsonDictionary, _authorization);
            }

            // Pas d'action si aucun soft n'utilise l'API


        }

        /// <summary>
        /// Vérification de la validité / disponibilité de la licence
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <param name="server"></param>
        /// <returns></returns>
        public async Task AskAuthApi(CancellationToken cancellationToken, NamedPipeServerStream server = null)
        {
            // Dictionnaire de retour à écrire si la connexion avec pipe se fait 
            Md_Response_Dictionnary responseDictionary = new Md_Response_Dictionnary()
            {
                { "GetToSend", "SendAuth" }
            };

            // Fichier JSON
            Md_Dictionnary jsonDictionary = new Md_Dictionnary()
            {
                { "AskAccess", _authorization.GetBadge()},
                { "Authorization", _authorization.GetAuthorization() }
            };

            // Si l'on veut indiquer un logiciel utilisé
            if (_authorization.SoftwareDefine())
            {
                // SoftwareUse is sent only while a software is declared. ResetSoftwareUse below
                // clears it after an accepted response.
                jsonDictionary.Add("SoftwareUse", _authorization.GetSoftwareUse());
            }

            // Sérialisation et conversion du dictionnaire directement en bytes
            string writeStr = JsonConvert.SerializeObject(jsonDictionary);

            // Envoi de la requète à l'API
            string responseBody = await Utils.AskServiceApi(jsonDictionary, _authorization);


            // Lecture de la réponse à l'API (lecture du JSON au guichet)
            if (responseBody != "")
            {
                try
                {
                    // Convertir le JSON en dictionnaire générique pour contourner les structures JSON non fixes
                    Md_Read_HTTPS_Dictionnary read_Response_Dictionary = new Md_Read_HTTPS_Dictionnary(responseBody);
                    // code: excécution de ce message pour envoi pipe
                    responseBody = JsonConvert.SerializeObject(read_Response_Dictionary);

                    // The exact request and the re-serialized response are echoed to the pipe
                    // client.
                    responseDictionary.Add("JsonSendAPI", writeStr);
                    responseDictionary.Add("JsonGetAPI", responseBody);


                    // Accéder aux propriétés individuelles

                    // Prérequis de validation de la tâche sinon clean
                    read_Response_Dictionary.TryGetValueAsString("msg_type", out string msg_type);
                    read_Response_Dictionary.TryGetValueAsString("id_badge", out string id_badge);
                    read_Response_Dictionary.TryGetValueAsString("num_guid", out string num_guid);
                    read_Response_Dictionary.TryGetValueAsString("token", out string token);
                    read_Response_Dictionary.TryGetValueAsString("examen", out string examen);


                    // Paramétres de rafraichissement
                    read_Response_Dictionary.TryGetValueAsString("refresh", out string refresh);
                    read_Response_Dictionary.TryGetValueAsString("lifetime", out string lifetime);

                    // La licence est ouverte à l'utilisation pour X minutes
                    read_Response_Dictionary.TryGetValueAsString("ordre", out string ordre);

                    // Accés aux logiciels dans l'abonnement
                    read_Response_Dictionary.TryGetValueAsString("acces_poutr", out string acces_poutr);
                    read_Response_Dictionary.TryGetValueAsString("acces_structur", out string acces_structur);
                    read_Response_Dictionary.TryGetValueAsString("acces_assembl", out string acces_assembl);
                    read_Response_Dictionary.TryGetValueAsString("acces_eole", out string acces_eole);
                    read_Response_Dictionary.TryGetValueAsString("acces_mob", out string acces_mob);


                    // Nombre d'accès dans la journée
                    read_Response_Dictionary.TryGetValueAsString("poutr", out string poutr);
                    read_Response_Dictionary.TryGetValueAsString("structur", out string structur);
                    read_Response_Dictionary.TryGetValueAsString("assembl", out string assembl);
                    read_Response_Dictionary.TryGetValueAsString("eole", out string eole);
                    read_Response_Dictionary.TryGetValueAsString("mob", out string mob);


                    // Nombre d'accès simultanés
                    read_Response_Dictionary.TryGetValueAsString("poutr_s", out string poutr_s);
                    read_Response_Dictionary.TryGetValueAsString("structur_s", out string structur_s);
                    read_Response_Dictionary.TryGetValueAsString("assembl_s", out string assembl_s);
                    read_Response_Dictionary.TryGetValueAsString("eole_s", out string eole_s);
                    read_Response_Dictionary.TryGetValueAsString("mob_s", out string mob_s);



                    // An "Error" or "Clean" message drops the authorization. Any other msg_type
                    // value is treated as accepted.
                    if (msg_type == "Error" || msg_type == "Clean")
                    {
                        // Reset pour la déconnexion ou impossibilité d'obtenir une requête
                        _authorization.Clean();
                    }
                    else
                    {
                        // Connexion ou mise à jour de la requête

                        // On relance le pilote au cas ou il aurait glissé 
                        Process.Start(_pilotePath);


                        _authorization.Badge = id_badge;
                        _authorization.Guid = num_guid;
                        _authorization.Key = "";
                        // The token rotates only to a value that matches neither the current nor
                        // the previous one. Example: with Token A and LstTkn null, receiving B
                        // gives LstTkn A and Token B. Receiving A afterwards changes nothing.
                        if (_authorization.Token != token && _authorization.LstTkn != token)
                        {
                            _authorization.LstTkn = _authorization.Token;
                            _authorization.Token = token;

                        }

                        _authorization.ModeExam = examen;

                        _authorization.OrderRead = ordre;

                        // int.Parse throws on a missing or non-numeric field. The catch then calls
                        // Clean, so one bad numeric field discards the whole response.
                        _authorization.Refresh = int.Parse(refresh);
                        _authorization.Lifetime = int.Parse(lifetime);

                        _authorization.AccesPoutr = int.Parse(acces_poutr);
                        _authorization.AccesStructur = int.Parse(acces_structur);
                        _authorization.AccesAssembl = int.Parse(acces_assembl);
                        _authorization.AccesEole = int.Parse(acces_eole);
                        _authorization.AccesMob = int.Parse(acces_mob);


                        // Si X est différent de 0 : SMTH limitée X >> 2
                        // Si X est == 0 : si Y est différent de 0 : SMTH limitée Y >> 1
                        // Si X == 0 : si Y == 0 : SMTH non définie >> 0
                        _authorization.MaxPoutr = int.Parse(poutr_s) > 0 ? 2 : int.Parse(poutr) > 0 ? 1 : 0;
                        // The same rule applies to each software. Example: a simultaneous count of
                        // 0 with a daily count of 3 gives 1, and any simultaneous count above 0
                        // gives 2.
                        _authorization.MaxStructur = int.Parse(structur_s) > 0 ? 2 : int.Parse(structur) > 0 ? 1 : 0;
                        _authorization.MaxAssembl = int.Parse(assembl_s) > 0 ? 2 : int.Parse(assembl) > 0 ? 1 : 0;
                        _authorization.MaxEole = int.Parse(eole_s) > 0 ? 2 : int.Parse(eole) > 0 ? 1 : 0;
                        _authorization.MaxMob = int.Parse(mob_s) > 0 ? 2 : int.Parse(mob) > 0 ? 1 : 0;

                        // Stored only after every parse has succeeded. Define answers pipe clients
                        // from this dictionary.
                        _authorization.AuthDictionnary = responseDictionary;

                        // Clearing the declared software is what tells the periodic task that this
                        // sync went through.
                        _authorization.ResetSoftwareUse();

                        // Library files are rewritten after every accepted authorization.
                        await AskDLLApi(cancellationToken);

                    }


                }
                catch (Exception ex)
                {
                    // En cas d'erreur on nettoie les variables globales d'authorisation
                    responseBody = ex.ToString();
                    // ErrorJson carries the exception text to the pipe client.
                    responseDictionary.Add("ErrorJson", responseBody);
                    _authorization.Clean();

                    Utils.Log($"Exception API Read_Dictionnary: {ex}");
                }
            }
            else
            {
                // Cas d'erreur dans le formulaire on envoi un message vide à la pipe
                responseDictionary.Add("JsonSendAPI", "");
                responseDictionary.Add("JsonGetAPI", "");
            }


            // En cas de connexion avec un client pipe, on écrit le résultat
            if (server != null)
            {
                // When a pipe is given, a reply is written on every path, including empty and
                // failed responses.
                await WriteMessageToPipeAsync(responseDictionary, server, cancellationToken);
            }


        }


        /// <summary>
        /// Fetches the language entries as flat strings for pipe clients. AskDLLApi fetches the
        /// full library as nested dictionaries and writes it to files.
        /// </summary>
        public async Task AskOldDLLApi(CancellationToken cancellationToken, NamedPipeServerStream server = null)
        {
            // Dictionnaire de retour à écrire si la connexion avec pipe se fait 
            Md_Response_Dictionnary responseDictionary = new Md_Response_Dictionnary()
            {
                { "GetToSend", "SendLibrary" }
            };

            // Fichier JSON
            Md_Dictionnary jsonDictionary = new Md_Dictionnary()
            {
                { "AskLibrary", "" },
                { "Authorization", _authorization.GetAuthorization() }
            };


            // Envoi de la requète à l'API
            string responseBody = await Utils.AskServiceApi(jsonDictionary, _authorization);


            // Lecture de la réponse à l'API (lecture du JSON au )
            if (responseBody != "")
            {
                try
                {
                    // Convertir le JSON en dictionnaire générique pour contourner les structures JSON non fixes
                    Md_Read_HTTPS_Dictionnary read_Response_Dictionary = new Md_Read_HTTPS_Dictionnary(responseBody);



                    // Accéder aux propriétés individuelles
                    read_Response_Dictionary.TryGetValueAsString("msg_type", out string msg_type);

                    read_Response_Dictionary.TryGetValueAsString("C_Message_EC5", out string C_Message_EC5);
                    read_Response_Dictionary.TryGetValueAsString("C_Poutr_Langue", out string C_Poutr_Langue);
                    read_Response_Dictionary.TryGetValueAsString("C_Structur_Langue", out string C_Structur_Langue);
                    read_Response_Dictionary.TryGetValueAsString("C_Assembl_Langue", out string C_Assembl_Langue);
                    read_Response_Dictionary.TryGetValueAsString("C_Eole_Langue", out string C_Eole_Langue);
                    read_Response_Dictionary.TryGetValueAsString("C_Mob_Langue", out string C_Mob_Langue);

                    // Library is set to null so the next DLL request asks the API again.
                    if (msg_type == "Error")
                    {
                        // Reset pour l'impossibilité d'obtenir une requête
                        _authorization.Library = null;
                    }
                    else
                    {
                        // Requête fonctionnelle

                        responseDictionary.Add("C_Message_EC5", C_Message_EC5);
                        responseDictionary.Add("C_Poutr_Langue", C_Poutr_Langue);
                        responseDictionary.Add("C_Structur_Langue", C_Structur_Langue);
                        responseDictionary.Add("C_Assembl_Langue", C_Assembl_Langue);
                        responseDictionary.Add("C_Eole_Langue", C_Eole_Langue);
                        responseDictionary.Add("C_Mob_Langue", C_Mob_Langue);


                        // Cached, and sent as it is to later DLL requests.
                        _authorization.Library = responseDictionary;
                    }

                }
                catch (Exception ex)
                {
                    // En cas d'erreur on nettoie les variables globales d'authorisation
                    responseBody = ex.ToString();
                    responseDictionary.Add("ErrorJson", responseBody);
                    // A parse failure here cleans the whole authorization, not just the library.
                    _authorization.Clean();

                    Utils.Log($"Exception DLL Read_Dictionnary: {ex}");
                }
            }
            else
            {
                // Cas d'erreur dans le formulaire on envoi un message vide à la pipe
                responseDictionary.Add("C_Message_EC5", "");
            }


            // En cas de connexion avec un client pipe, on écrit le résultat
            if (server != null)
            {
                await WriteMessageToPipeAsync(responseDictionary, server, cancellationToken);
            }


        }

        // sans pipe >> requette API depuis autre action du service
        public async Task AskDLLApi(CancellationToken cancellationToken)
        {

            // Dictionnaire de retour à écrire ou à traiter 
            Md_Response_Dictionnary responseDictionary = new Md_Response_Dictionnary()
            {
                { "GetToSend", "SendLibrary" }
            };

            // Fichier JSON
            Md_Dictionnary jsonDictionary = new Md_Dictionnary()
            {
                { "AskSmartLibrary", _authorization.GetBadge() },
                { "Authorization", _authorization.GetAuthorization() }
            };

            string exePath = AppContext.BaseDirectory;
            string dir = Path.Combine(exePath, "Library");
            // Created before the request, so the writes below always have a folder. Existing files
            // stay until they are overwritten.
            Directory.CreateDirectory(dir);




            // Envoi de la requète à l'API
            string responseBody = await Utils.AskServiceApi(jsonDictionary, _authorization);


            // Lecture de la réponse à l'API (lecture du JSON au )
            if (responseBody != "")
            {
                try
                {
                    // Convertir le JSON en dictionnaire générique pour contourner les structures JSON non fixes
                    Md_Read_HTTPS_Dictionnary read_Response_Dictionary = new Md_Read_HTTPS_Dictionnary(responseBody);




                    // Accéder aux propriétés individuelles
                    read_Response_Dictionary.TryGetValueAsString("msg_type", out string msg_type);

                    read_Response_Dictionary.TryGetValueAsDictionary("C_Message_EC5", out Md_Dictionnary C_Message_EC5);
                    read_Response_Dictionary.TryGetValueAsDictionary("C_Poutr_Langue", out Md_Dictionnary C_Poutr_Langue);
                    read_Response_Dictionary.TryGetValueAsDictionary("C_Structur_Langue", out Md_Dictionnary C_Structur_Langue);
                    read_Response_Dictionary.TryGetValueAsDictionary("C_Assembl_Langue", out Md_Dictionnary C_Assembl_Langue);
                    read_Response_Dictionary.TryGetValueAsDictionary("C_Eole_Langue", out Md_Dictionnary C_Eole_Langue);
                    read_Response_Dictionary.TryGetValueAsDictionary("C_Mob_Langue", out Md_Dictionnary C_Mob_Langue);
                    read_Response_Dictionary.TryGetValueAsDictionary("Zones_Climatiques", out Md_Dictionnary Zones_Climatiques);
                    read_Response_Dictionary.TryGetValueAsDictionary("Info", out Md_Dictionnary Info);
                    read_Response_Dictionary.TryGetValueAsDictionary("Materiaux", out Md_Dictionnary Materiaux);
                    read_Response_Dictionary.TryGetValueAsDictionary("Aide_Acier", out Md_Dictionnary Aide_Acier);
                    read_Response_Dictionary.TryGetValueAsDictionary("Biblio_CLT", out Md_Dictionnary Biblio_CLT);
                    read_Response_Dictionary.TryGetValueAsDictionary("Biblio_Section", out Md_Dictionnary Biblio_Section);
                    read_Response_Dictionary.TryGetValueAsDictionary("Filetage", out Md_Dictionnary Filetage);
                    read_Response_Dictionary.TryGetValueAsDictionary("Fleche", out Md_Dictionnary Fleche);
                    read_Response_Dictionary.TryGetValueAsDictionary("Poutre_En_I", out Md_Dictionnary Poutre_En_I);
                    read_Response_Dictionary.TryGetValueAsDictionary("Panneaux", out Md_Dictionnary Panneaux);
                    read_Response_Dictionary.TryGetValueAsDictionary("Type_Panneaux", out Md_Dictionnary Type_Panneaux);
                    read_Response_Dictionary.TryGetValueAsDictionary("Plancher", out Md_Dictionnary Plancher);
                    read_Response_Dictionary.TryGetValueAsDictionary("Toiture", out Md_Dictionnary Toiture);
                    read_Response_Dictionary.TryGetValueAsDictionary("Piece", out Md_Dictionnary Piece);

                    // On an Error message, the existing files are left as they were.
                    if (msg_type == "Error")
                    {
                        // Reset pour l'impossibilité d'obtenir une requête
                        Utils.Log("msg_type Error : "+msg_type);
                    }
                    else
                    {
                        File_Write_GZ_Dictionnary File_Dictionnary = new File_Write_GZ_Dictionnary()
                        {
                            { "C_Message_EC5", C_Message_EC5 },
                            { "C_Poutr_Langue", C_Poutr_Langue },
                            { "C_Structur_Langue", C_Structur_Langue },
                            { "C_Assembl_Langue", C_Assembl_Langue },
                            { "C_Eole_Langue", C_Eole_Langue },
                            { "C_Mob_Langue", C_Mob_Langue },
                            { "Zones_Climatiques", Zones_Climatiques },
                            { "Info", Info },
                            { "Materiaux", Materiaux },
                            { "Aide_Acier", Aide_Acier },
                            { "Biblio_CLT", Biblio_CLT },
                            { "Biblio_Section", Biblio_Section },
                            { "Filetage", Filetage },
                            { "Fleche", Fleche },
                            { "Poutre_En_I", Poutre_En_I },
                            { "Panneaux", Panneaux },
                            { "Type_Panneaux", Type_Panneaux },
                            { "Plancher", Plancher },
                            { "Toiture", Toiture },
                            { "Piece", Piece },
                        };
                        foreach (var kvp in File_Dictionnary)
                        {
                            // File names are derived from the keys with CaesarCipher.Decrypt and
                            // shift 5. Readers must look files up by the same names.
                            string encName = CaesarCipher.Decrypt(kvp.Key, 5);
                            string path = Path.Combine(dir, encName + ".json.gz");
                            string json = JsonConvert.SerializeObject(kvp.Value);

                            byte[] data = Encoding.UTF8.GetBytes(json);
                            // FileMode.Create truncates an existing file. The gzip stream is
                            // disposed before the file stream, so the gzip footer is written
                            // before the file closes.
                            using (FileStream fs = new FileStream(path, FileMode.Create))
                            using (GZipStream gz = new GZipStream(fs, CompressionLevel.Optimal))
                            {
                                gz.Write(data, 0, data.Length);
                            }
                        }
                    }

                }
                catch (Exception ex)
                {
                    // En cas d'erreur on nettoie les variables globales d'authorisation
                    responseBody = ex.ToString();
                    responseDictionary.Add("ErrorJson", responseBody);
                    // A read or write failure cleans the whole authorization that AskAuthApi has
                    // just set.
                    _authorization.Clean();

                    Utils.Log($"Exception DLL Read_Dictionnary: {ex}");
                }
            }



        }

        /// <summary>
        /// Ecoute des requetes de validité ou ouverture de licence dans un canal pipe et réponse > instance spécifique
        /// </summary>
        /// <param name="server"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public async Task<Md_Message_Dictionnary> ReadMessageFromPipeAsync(NamedPipeServerStream server, CancellationToken cancellationToken)
        {
            List<byte> messageBuffer = new List<byte>();
            byte[] buffer = new byte[1024];
            int bytesRead;

            // Accolades ouvertes hors des chaînes : le message JSON est complet quand elles sont toutes refermées
            int depth = 0;
            bool inString = false, escape = false;

            // Reads until every brace opened outside a string literal is closed again, until the
            // client closes its end (a read of 0 bytes), or until cancellation. If the first chunk
            // holds no '{', depth stays 0 and the loop ends after that one read.
            do
            {
                bytesRead = await server.ReadAsync(buffer, 0, buffer.Length, cancellationToken);
                if (bytesRead > 0)
                {
                    // The whole chunk is kept, including any bytes that follow the closing brace
                    // in the same read.
                    messageBuffer.AddRange(buffer.Take(bytesRead));
                }

                // Scanning raw bytes works because in UTF-8 the bytes of multi-byte characters
                // never equal the ASCII quote, backslash or braces. Example: {"a":"}"} reaches
                // depth 1, ignores the quoted brace, and ends at 0 on the last byte.
                foreach (byte b in buffer.Take(bytesRead))
                {
                    // Inside a string, the byte after a backslash is skipped, so an escaped quote
                    // does not end the string.
                    if (escape)
                    {
                        escape = false;
                    }
                    else if (inString)
                    {
                        escape = b == '\\';
                        inString = b != '"';
                    }
                    else if (b == '"')
                    {
                        inString = true;
                    }
                    else if (b == '{' || b == '}')
                    {
                        depth += b == '{' ? 1 : -1;
                    }
                }
            } while (bytesRead > 0 && depth > 0 && !cancellationToken.IsCancellationRequested);

            // This happens when the client closed without sending anything. The caller's catch
            // then ends this connection.
            if (messageBuffer.Count == 0)
            {
                throw new InvalidOperationException("Aucun message reçus ou le message est vide");
            }

            string message = Encoding.UTF8.GetString(messageBuffer.ToArray());

            return new Md_Message_Dictionnary(message);
        }

        // Ecriture dans le canal pipe
        public async Task WriteMessageToPipeAsync(Md_Dictionnary dictionnary, NamedPipeServerStream server, CancellationToken cancellationToken)
        {
            // Convertir ResponseData en JSON
            string responseDataJson = JsonConvert.SerializeObject(dictionnary);

            // Convertir la chaîne JSON en tableau de bytes
            byte[] responseBytes = Encoding.UTF8.GetBytes(responseDataJson);

            // Envoyer les données de réponse
            int offset = 0;

            while (offset < responseBytes.Length && !cancellationToken.IsCancellationRequested)
            {
                // 1024 matches the pipe's buffer sizes. Example: 2500 bytes go out as 1024, 1024
                // and 452. Cancelling between chunks leaves the client with a cut-off message.
                int chunkSize = Math.Min(1024, responseBytes.Length - offset); // envoyer par petits paquets pour contourner ligmite 64Kio
                await server.WriteAsync(responseBytes, offset, chunkSize, cancellationToken);
                offset += chunkSize;
            }

            await server.FlushAsync(cancellationToken);

        }

        /// <summary>
        /// Démarre le serveur pour la requête de teste de validité d'accès à wpfApp et envoi les temps d'accès restant en minutes 
        /// 
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        private async Task StartPipeServerAsync(CancellationToken cancellationToken)
        {

            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {

                    PipeSecurity pipeSecurity = new PipeSecurity();
                    
                    // Permet à tous les utilisateurs d'accéder au pipe
                    pipeSecurity.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), PipeAccessRights.ReadWrite | PipeAccessRights.Synchronize, AccessControlType.Allow));
                    // Le compte du service garde le contrôle total du pipe
                    pipeSecurity.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User, PipeAccessRights.FullControl, AccessControlType.Allow));

                    // One server instance means one client at a time; each connection gets a fresh
                    // pipe on the next turn of the outer loop. Byte mode is why message ends are
                    // found by counting braces.
                    using (var server = new NamedPipeServerStream("BadgPipe", PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 1024, 1024, pipeSecurity))
                    {
                        // On service stop this throws. The outer catch logs it, and the while
                        // condition then ends the loop.
                        await server.WaitForConnectionAsync(cancellationToken);

                        if (server.IsConnected)
                        {
                            string logStr = "";
                            bool logNeed = true;
                            try
                            {
                                
                                // A client that ProcessAllowed rejects is disconnected without
                                // anything being read. logStr collects the text written to the log
                                // in finally.
                                if (Authorization.ProcessAllowed(server, ref logStr))
                                {
                                    // Utiliser la première instance >> BadgPipe >> en attente de connexion > accepter si process :  EC5.exe EC5Verif.exe EC5Modif.exe Pilote.exe

                                    bool Done = false;
                                    // Several requests can share one connection, since only WakeUp
                                    // and GetDone set Done. A message with neither Action nor
                                    // SendToGet gets no reply, and the next one is read.
                                    do
                                    {
                                        Md_Dictionnary MsgReadFromPipe = await ReadMessageFromPipeAsync(server, cancellationToken);

                                        Md_Dictionnary responseDictionnary = new Md_Response_Dictionnary();

                                        if (MsgReadFromPipe.TryGetValueAsString("Action", out string str))
                                        {
                                            // The key is removed so later consumers of the message
                                            // see only its payload.
                                            MsgReadFromPipe.Remove("Action");

                                            if (!int.TryParse(str, out int id))
                                            {
                                                // Any throw here ends the conversation: the catch
                                                // below logs it and finally disconnects.
                                                throw new ArgumentException("Erreur P-A1");
                                            }

                                            // The integer maps to ActionPipe by declaration order.
                                            // Values outside 0 to 5 reach default.
                                            switch ((ActionPipe)id)
                                            {
                                                case ActionPipe.Define:
                                                    // le pilote à besoin des actions précédentes pour pouvoir soumettre une requête

                                                    if (_authorization.BadgeDefine())
                                                    {
                                                        // In this class, AuthDictionnary is only assigned by
                                                        // an accepted AskAuthApi response, so a defined
                                                        // badge alone does not get the stored answer.
                                                        if (_authorization.AuthDictionnary != null)
                                                        {
                                                            // Si la requête pour le badge est déjà faite on la renvoi à disposition ou on ajoute le soft utilisé

                                                            // Vérif si le soft dispose d'un accès
                                                            if (MsgReadFromPipe.TryGetValueAsString("AccesSoftware", out str))
                                                            {
                                                                // Reached only when AccesSoftware was sent. Without
                                                                // it, nothing is written back on this turn.
                                                                if (_authorization.SoftwareAcces(str) == true)
                                                                {
                                                                    // L'accès est autorisé

                                                                    // Si le logiciel est déclaré
                                                                    if (MsgReadFromPipe.TryGetValueAsString("Software", out str))
                                                                    {
                                                                        _authorization.UpdateSoftwareUse(str);
                                                                    }

                                                                    // On répond dans tous les cas : on veux connaitre le SoftwareUse
                                                                    await WriteMessageToPipeAsync(_authorization.AuthDictionnary, server, cancellationToken);
                                                                }
                                                                else
                                                                {
                                                                    // L'accès est refusé > on recommence la demande d'accès
                                                                    str = "AskAuth";
                                                                    responseDictionnary.Add("GetToSend", str);
                                                                    await WriteMessageToPipeAsync(responseDictionnary, server, cancellationToken);
                                                                }

                                                            }
                                                        }
                                                        else
                                                        {
                                                            // Réinitialisation

                                                            str = "AskAuth";
                                                            responseDictionnary.Add("GetToSend", str);
                                                            await WriteMessageToPipeAsync(responseDictionnary, server, cancellationToken);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // pour quel soft?
                                                        str = "AskAuth";
                                                        responseDictionnary.Add("GetToSend", str);
                                                        await WriteMessageToPipeAsync(responseDictionnary, server, cancellationToken);
                                                    }
                                                    break;
                                                // AskAuthApi is called without the pipe, so the only
                                                // reply to this request is the KeyFree message
                                                // below.
                                                case ActionPipe.FreeKey:
                                                    // le pilote à besoin de cette action pour fermer l'instance ou pour tester la licence 
                                                    // - à l'avenir si le dernier logiciel de la licence de rattache à ce port pour la vlader
                                                    // - si le dernier logiciel vient de déclarer une action, pouvoir l'envoyer à l'API et le libérer uniquement s'il en a fait la demande

                                                    // Y a-t-il besoin de libérer la clé ? : licence avec accès à plusieurs logiciels, 
                                                    // l'utilisateur doit pouvoir indiquer un logiciel sans décompter l'accès depuis l'API
                                                    // il doit être possible de libérer la clé manuellement moyennant une confirmation dans le pilote
                                                    if (_authorization.BadgeDefine() && _authorization.SoftwareDefine())
                                                    {
                                                        // Envoi de la dernière action effectuée par ce logiciel
                                                        await AskAuthApi(cancellationToken);
                                                    }

                                                    // Arrêt de la tache périodique peut importe l'état du badge et du soft demandé
                                                    _pauseCts?.Cancel();

                                                    // on envoi un message de confirmation
                                                    str = "KeyFree";
                                                    responseDictionnary.Add("GetToSend", str);

                                                    // url behind controled logiciel
                                                    str = _authorization.BadgeDefine() && _authorization.AuthDictionnary != null ? "LicenceUsed" : "LicenceFree";
                                                    // Computed before Clean, so it reports whether the
                                                    // license was in use when the key was freed.
                                                    responseDictionnary.Add("LicenceStatus", str);

                                                    // On libère la clé
                                                    _authorization.Clean();
                                                    _cptNoSync = 0;


                                                    await WriteMessageToPipeAsync(responseDictionnary, server, cancellationToken);

                                                    break;
                                                // This is a polling request. logNeed stays false for
                                                // the rest of this connection, so its disconnect
                                                // line is not logged.
                                                case ActionPipe.Check:
                                                    // c'est le pilote ou wpfApp qui demande l'accès à la clé = logiciel
                                                    logNeed = false;

                                                    str = _authorization.BadgeDefine() && _authorization.AuthDictionnary != null ? "true" : "false";
                                                    responseDictionnary.Add("CheckStatus", str);

                                                    str = _authorization.OrderRead;
                                                    responseDictionnary.Add("OrderRead", str);

                                                    await WriteMessageToPipeAsync(responseDictionnary, server, cancellationToken);

                                                    break;
                                                case ActionPipe.DLL:
                                                    // action pour demande des fichiers de lang
                                                    // EC5 Builder

                                                    if (_authorization.Library != null)
                                                    {
                                                        // En cas de connexion avec un client pipe, on écrit le résultat stocké
                                                        await WriteMessageToPipeAsync(_authorization.Library, server, cancellationToken);
                                                    }
                                                    else
                                                    {
                                                        // AskOldDLLApi writes its own reply to the pipe and,
                                                        // on success, caches it in Library, so later DLL
                                                        // requests are answered from memory.
                                                        await AskOldDLLApi(cancellationToken, server);
                                                    }

                                                    break;
                                                case ActionPipe.Log:
                                                    // Log again, supprimable
                                                    responseDictionnary = await Utils.VerifAskServiceApi(new Md_Dictionnary()
                                                        {
                                                            { "AskAccess", ""},
                                                            {"Authorization", ""}
                                                        });


                                                    await WriteMessageToPipeAsync(responseDictionnary, server, cancellationToken);
                                                    break;
                                                case ActionPipe.WakeUp:
                                                    // on veut juste déclcher un contrôle de la licence 
                                                    // pour éviter une déconnexion due au secteur clé sans DLL et sans badge
                                                    if (_authorization.BadgeDefine() && _authorization.AuthDictionnary != null)
                                                    {
                                                        // licence encore valide
                                                        DateTime end = _authorization.dateBeginCpt.AddHours(_authorization.Lifetime);

                                                        // Expiry here is dateBeginCpt plus Lifetime hours,
                                                        // without the two-refresh margin. Example: a start
                                                        // at 08:00 UTC with 36 h expires at 20:00 the next
                                                        // day.
                                                        if (DateTime.UtcNow > end)
                                                        {
                                                            // licence expirée
                                                            _authorization.Clean();
                                                        }
                                                    }

                                                    // WakeUp always ends the connection, whether or not
                                                    // the license was cleaned.
                                                    Done = true;

                                                    break;
                                                default:
                                                    throw new ArgumentException("Erreur P-A2");

                                            }

                                        }
                                        // Si on décharge le dictionnaire on envoi une opration avant la fermeture du flux de message venant de la pipe
                                        else if (MsgReadFromPipe.TryGetValueAsString("SendToGet", out string str2))
                                        {
                                            // DefineAuth below receives the message without this
                                            // key.
                                            MsgReadFromPipe.Remove("SendToGet");
                                            if (!int.TryParse(str2, out int id))
                                            {
                                                throw new ArgumentException("Erreur P-S1");
                                            }

                                            // Values 0 to 2 map to GetterPipe by declaration
                                            // order. Other values reach default.
                                            switch ((GetterPipe)id)
                                            {
                                                case GetterPipe.GetNothing:
                                                    break;
                                                case GetterPipe.GetAuth:
                                                    // Tentative de connexion

                                                    // Charger le dictionnaire global du badge
                                                    _authorization.DefineAuth(MsgReadFromPipe);

                                                    // Si un badge est défini on envoi une requète à l'API pour remplir les données du dictionnaire global
                                                    if (_authorization.BadgeDefine())
                                                    {
                                                        // Ask API
                                                        await AskAuthApi(cancellationToken, server);

                                                        // Arrêt de l'ancienne tache périodique à s'il y en a une
                                                        // Le badge n'est pas déjà défini et valide
                                                        _pauseCts?.Cancel();

                                                        // The old task is cancelled before _pauseCts is
                                                        // replaced, so only one periodic task reacts to
                                                        // later pauses. The new task reads the Refresh and
                                                        // Lifetime just set by AskAuthApi.
                                                        _pauseCts = new CancellationTokenSource(); // Nouveau CancellationTokenSource pour la nouvelle tache
                                                        // _periodicTask holds only the latest task, and
                                                        // OnStop waits on that one.
                                                        _periodicTask = Task.Run(() => StartPeriodicTaskAsync(_globalCts.Token, _pauseCts.Token)); // Lancement de la tache périodique, seulement si le badge est validé sinon c'est vide
                                                    }
                                                    else
                                                    {
                                                        // On envoi un message réponse vide
                                                        str = "";
                                                        // Without a badge, the client still gets a reply,
                                                        // with an empty JsonGetAPI.
                                                        responseDictionnary.Add("JsonGetAPI", str);
                                                        await WriteMessageToPipeAsync(responseDictionnary, server, cancellationToken);
                                                    }

                                                    break;
                                                case GetterPipe.GetDone:
                                                    Done = true;
                                                    break;
                                                default:
                                                    throw new ArgumentException("Erreur P-S2");


                                            }
                                        }

                                    }
                                    while (!Done && !cancellationToken.IsCancellationRequested);
                                }
                            }
                            catch (Exception ex)
                            {
                                Utils.Log($"Exception in reading/writing: {ex.Message}");
                            }
                            finally
                            {
                                logStr += $"Pipe disconnected.\n";
                                if (logNeed)
                                {
                                    Utils.Log(logStr);
                                }
                                // The client is disconnected, then a short pause follows before
                                // the using block disposes this instance and the loop creates the
                                // next one.
                                server.Disconnect();
                                await Task.Delay(100);
                            }
                        }
                    }
                }


                catch (Exception ex)
                {
                    // Failures creating or waiting on the pipe are logged, and the loop tries
                    // again while the token is not cancelled.
                    Utils.Log($"Exception in server loop: {ex.Message}");
                }
            }

        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
            this.ServiceName = "Service1";
        }
    }
}
