/*
 * Exposes static entry points that return numeric status codes, so a native caller can work with
 * card readers through AssertionFactory: listing readers, checking for a card, building a signed
 * assertion and fetching it. Each entry point catches exceptions and turns them into one of the
 * MICA_* codes, so no exception escapes to the caller. Generating and fetching an assertion are
 * two separate calls that share the static factory field, so CARTE_GenererAssertionSigneeCPS must
 * run before CARTE_RecupererAssertionSigneeCPS can return anything. Calls that need a card always
 * use the first entry of AssertionFactory.CpsList and cut its serial number out of the
 * SerialNumber string.
 */
using System;
using System.Collections.Generic;
using TLSi_AssertionLibrary;

namespace LecteurCarte {
	public class Entree {

		/// <summary>
		/// Zero means success. The other codes are returned as long, except where a method returns
		/// short and must cast them.
		/// </summary>
		private const short MICA_NON_ERR = 0;
		private const long  MICA_ERR_CPS_ABS		 = 0xA000L;	/* Carte CPS absente du lecteur, ou problème lecteur   */
		private const long  MICA_ERR_P_INFOS_LECTEUR = 0xA132L;
		private const long  MICA_ERR_TYPE_CPS_INCONNU= 0xA520L;
		private const long  MICA_ERR_EXT_CERTIF_INCORRECT = 0xA521L;
		private const long  MICA_ERR_ASSERTION_NON_GENERE = 0xA522L;
		private const long  MICA_ERR_ASSERTION_ERREUR	  = 0xA523L;
		private const long  MICA_ERR_RECUP_DN			  = 0xA524L;
		private const long  MICA_ERR_P_ATTRIBUTE     = 0xA620L;	/* Problème lors du traitement d'un attribut */
		private const long  MICA_ERR_P_SIGNATURE     = 0xA621L;	/* Problème lors de la signature de l'assertion*/
		private const long  MICA_ERR_P_LONGUEUR_ASSERTION = 0xA622L;	/* Dépassement de longueur lors de la construction de l'assertion */
		private const long  MICA_ERR_P_ASSERTION      = 0xA623L;
		private const long  MICA_ERR_CODE_FAUX       = 0xA002;	
		private const long  MICA_ERR_ARRACHE       = 0xA005; 	

		/// <summary>
		/// CARTE_GenererAssertionSigneeCPS sets this field and CARTE_RecupererAssertionSigneeCPS
		/// reads it. Each generation replaces the previous factory, so a fetch returns the
		/// assertion from the latest generation.
		/// </summary>
		private static AssertionFactory factory;

        private const int TAILLE_MAX = 256;
		
		[DllExport]
		public static long CARTE_Init(string msgName)
		{
			// Reading CpsList serves as the probe: any exception while listing cards becomes
			// MICA_ERR_CPS_ABS.
			try
			{
				List<Cps> Listecps = AssertionFactory.CpsList;
			}
			catch (System.Exception e )
			{
				return MICA_ERR_CPS_ABS;
			}
			return MICA_NON_ERR;
		}

		[DllExport]
		public static short CARTE_Terminer()
		{
       
			// on libère tout
			AssertionFactory.terminate();
			return MICA_NON_ERR;

		}

        [DllExport]
        public static short CARTE_ListeLecteurs(ref InfoLecteur[] nl, ref int NbListeLecteur)
        {
            try
            {
                List<Cps> Listecps = AssertionFactory.CpsList;
                // The array has one entry per card. An empty list gives an empty array, a count of
                // zero and success.
                nl = new InfoLecteur[Listecps.Count];
               

                for (int i = 0; i < Listecps.Count; i++)
                {
                    nl[i] = new InfoLecteur();
                    nl[i].NomLecteur=Listecps[i].Lecteur;
                    // Every entry gets the same access mode, init flag and card type. NumLect and
                    // NumCoupleur both take the list index, and IndiceRM keeps its default of
                    // zero.
                    nl[i].ModeAccès=0x0001;
                    nl[i].IsInit = 0x0001;
                    nl[i].NumLect =((short)i);
                     nl[i].NumCoupleur =((short)i);

                     nl[i].TypeCarte =2;
                }

                NbListeLecteur = Listecps.Count;
            }
            catch (System.Exception e)
            {
                System.Console.WriteLine(e.ToString());
                // The method returns short, so the code needs an unchecked cast. 0xA132 (41266)
                // does not fit in a short and wraps to -24270, so the caller sees a negative
                // value.
                return unchecked((short)MICA_ERR_P_INFOS_LECTEUR);
            }
            return MICA_NON_ERR;
        }

        [DllExport]
        public static long CARTE_ControlePresenceCarteCPS(string LecteurCarte,ref string sNumSerie, ref short EtatCarteCPS)
        {
            try
            {
                List<Cps> Listecps = AssertionFactory.CpsList;
                // Listecps[0] throws when no card is listed, and the catch turns that into
                // MICA_ERR_CPS_ABS. This factory is used only to read SerialNumber.
                AssertionFactory factory2 = new AssertionFactory(Listecps[0], null, "1234");
                sNumSerie = factory2.SerialNumber;
                // The serial is the text between the first "-" and the last "+ G". For "X-3626ABC+
                // G1" the start is 2 and the end is 9, so the result is "3626ABC". With no "-",
                // IndexOf gives -1 and the cut starts at 0. With no "+ G", the cut runs to the end
                // of the string.
                int positionDebut = sNumSerie.IndexOf("-") + 1;
                int positionFin = sNumSerie.LastIndexOf("+ G");
                
                // on recupère juste le numéro de série 
                // sous la forme 3626XXXXXXXXXXXXXXXXXXXXXXXXXXXXX
                sNumSerie = sNumSerie.Substring(positionDebut, (positionFin < 0 ? sNumSerie.Length : positionFin) - positionDebut);
                // The state is set to 1 only after the serial has been read. On failure,
                // EtatCarteCPS keeps the value the caller passed in.
                EtatCarteCPS = 1;


            }
            catch (System.Exception e)
            {
                return MICA_ERR_CPS_ABS;
            }
            return MICA_NON_ERR;
        }
   
        

		[DllExport]
		public static long CARTE_GenererAssertionSigneeCPS(
												ref string pcNomRessourceCPS, ref string codeCarte,
												int nbAttribut,
												ref T_Liste_Config listeAttribut,
                                                ref int nLongueurAssertion,
												ref string bufNumSerie)
		{
			try{


		      List<Cps> Listecps = AssertionFactory.CpsList;

               List<CarteVitale> ListeVitale =AssertionFactory.VitaleList;

				// on initialise une factory pour la signature
                factory = new AssertionFactory(Listecps[0], null, codeCarte);
				// on ajoute les attributes
                List<SamlAttribute> attribute = new List<SamlAttribute>(); 

                 // The one name/value pair in listeAttribut becomes the only attribute of the
                 // statement.
                 SamlAttribute att = new SamlAttribute(listeAttribut.name, listeAttribut.value);


                 attribute.Add(att);  
                 // The statement must be on the factory before AssertionPS is read below, so that
                 // the built assertion contains it.
                 factory.AttributeStatementPS = new SamlAttributeStatement(attribute);

                // on recupere son numéro de série 
                AssertionFactory factory2 = new AssertionFactory(Listecps[0], null, "1234");
                bufNumSerie = factory2.SerialNumber;
                int positionDebut = bufNumSerie.IndexOf("-") + 1;
                int positionFin = bufNumSerie.LastIndexOf("+ G");
                
                // on recupère juste le numéro de série 
                // sous la forme 3626XXXXXXXXXXXXXXXXXXXXXXXXXXXXX
                bufNumSerie = bufNumSerie.Substring(positionDebut, (positionFin < 0 ? bufNumSerie.Length : positionFin) - positionDebut) ;

                // Only the length of the assertion's string form is returned here.
                // CARTE_RecupererAssertionSigneeCPS later fetches the text itself from the same
                // static factory.
                nLongueurAssertion = factory.AssertionPS.ToString().Length;
			}
            catch(AssertionException ae)
			{
				// AssertionException carries its cause as a string in erreur. Only the exact value
				// "MICA_ERR_CODE_FAUX" maps to 0xA002; every other assertion failure is reported
				// as a missing card.
				if(ae.erreur == "MICA_ERR_CODE_FAUX")
					return MICA_ERR_CODE_FAUX ;

				return MICA_ERR_CPS_ABS;
			}
			catch (System.Exception e)
			{
				System.Console.WriteLine(e.ToString());
				return MICA_ERR_CPS_ABS;
			}
			return MICA_NON_ERR;
		}

        // on recupere l'assertion avec la liste des attributs
        [DllExport]
        public static long CARTE_RecupererAssertionSigneeCPS(
                                                ref string bufAssertion,  
                                                ref int nLongueurAssertion,
                                                ref string bufNumSerie)
		{
			try
			{
                
		       // The card list is read again here. If no card is present any more, Listecps[0]
		       // throws and the call reports MICA_ERR_ARRACHE.
		       List<Cps> Listecps = AssertionFactory.CpsList;

               List<CarteVitale> ListeVitale =AssertionFactory.VitaleList;

               

                // on recupere son numéro de série 
                AssertionFactory factory2 = new AssertionFactory(Listecps[0], null, "1234");
                bufNumSerie = factory2.SerialNumber;
                int positionDebut = bufNumSerie.IndexOf("-") + 1;
                int positionFin = bufNumSerie.LastIndexOf("+ G");
                
                // on recupère juste le numéro de série 
                // sous la forme 3626XXXXXXXXXXXXXXXXXXXXXXXXXXXXX
                bufNumSerie = bufNumSerie.Substring(positionDebut, (positionFin < 0 ? bufNumSerie.Length : positionFin) - positionDebut) ;

				// on transforme l'assertion en string
				nLongueurAssertion = factory.AssertionPS.ToString().Length;
				bufAssertion = factory.AssertionPS.ToString();

            }
            catch(AssertionException e)
			{
                return MICA_ERR_ARRACHE;
			}
            
			catch (System.Exception e)
			{				
				System.Console.WriteLine(e.ToString());
				return MICA_ERR_ARRACHE;
			}
			return MICA_NON_ERR;
		}

        /// <summary>
        /// One record per reader, filled by CARTE_ListeLecteurs for the native caller.
        /// </summary>
        public struct InfoLecteur
        {
            public string NomLecteur;
            public long ModeAccès;
            public long IndiceRM;
            public long IsInit;
            public short NumLect;
            public short NumCoupleur;
            public short TypeCarte;
        }

        public struct T_InfosCarte
        {
            private ushort typeCarte;
            private byte natureCarte;
            private byte[] atr;
            private ushort longueurAtr;
            private byte numSerie;
            private ushort numEncarteur;
            private byte[] cleMereV2;
        }

        public struct T_InfosIdentLect
        {
            private byte[] nom_fabricant;
            private byte[] modele_lecteur;
            private byte[] numero_de_serie;
            private byte[] fournisseur_driver;
            private byte[] nom_driver;
            private byte[] version_driver;
        }

        public struct T_InfosLecteur
        {
            public byte[] nom_ressource;
            private byte mode_acces;
            private byte indiceRM;
            private byte isInit;
            private byte num_lect;
            private byte num_coupleur;
            private byte type_carte;
        }

        public struct T_Init_Liste
        {
            private int taille;
            private T_Init_Param parametre;
        }

        public struct T_Init_Param
        {
            private string name;
            private string value;
        }

        /// <summary>
        /// Name/value pair from which CARTE_GenererAssertionSigneeCPS builds its single SAML
        /// attribute.
        /// </summary>
        public struct T_Liste_Config
        {
            public string name;
            public string value;
        }
    }
}
