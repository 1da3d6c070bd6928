/*
 * Builds product feeds from a product export workbook for a shop chosen at the console, then
 * uploads them over SFTP. Main copies three template workbooks into OUT and walks the Products
 * sheet of IN\source.xlsx row by row. For each kept row it fills the same row index in a main
 * sheet, a Facebook sheet and a Google sheet, and appends one semicolon-separated CSV line. Per
 * row it cleans the SKU with netoyer_reference, and recuperation_valeur_flux fetches a description
 * and GTIN from TRAM\flux-tram.xlsx through two static fields. traitement_description runs only
 * when no description is found. All four files are saved and closed before the first upload
 * starts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using OfficeOpenXml;
using Renci.SshNet;

namespace ConsoleApp1
{
    /// <summary>
    /// All state is static and shared between Main and the helpers, and each run handles exactly
    /// one shop.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Base folder. The IN, OUT and TRAM subpaths are appended to it by plain concatenation, so
        /// it must end with a backslash, as the default does.
        /// </summary>
        private static string _chemin = "";
        /// <summary>
        /// SFTP host and port, read from environment variables in Main, with fallback defaults.
        /// </summary>
        private static string _serveur_sftp = "";
        private static int _port_sftp = 22;
        /// <summary>
        /// Description and GTIN found by recuperation_valeur_flux for the current SKU. Main clears
        /// both before each lookup, so an empty value means no match or no value, and a previous
        /// row's result never carries over.
        /// </summary>
        private static string _description_tram = "";
        private static string _gtin_tram = "";
        /// <summary>
        /// Shop domain picked at the console. It stays empty until a valid choice is made, and
        /// every file-name switch in Main keys on it.
        /// </summary>
        private static string _boutique = "";
        /// <summary>
        /// Counts how often each column A reference has been seen during the run, so that every
        /// feed row gets a distinct id.
        /// </summary>
        private static Dictionary<string, int> dico_declinaison = null;

        static void Main(string[] args)
        {
            // The dictionary lives for the whole run, so numbering continues across rows of the
            // same reference even when they are not adjacent.
            dico_declinaison = new Dictionary<string, int>();

            // EPPlus requires the license context to be set before the first ExcelPackage is
            // built. Otherwise creating a package throws.
            ExcelPackage.LicenseContext = OfficeOpenXml.LicenseContext.Commercial;
            // Environment variables override the folder and the SFTP host. The port must parse as
            // an integer, so a non-numeric GENERATEUR_SFTP_PORT stops the run with a
            // FormatException before any file is touched.
            _chemin = Environment.GetEnvironmentVariable("GENERATEUR_CHEMIN") ?? @"C:\generateur-talnevex.fr\ConsoleApp1\";
            _serveur_sftp = Environment.GetEnvironmentVariable("GENERATEUR_SFTP_SERVEUR") ?? "ftp.cluster020.hosting.ovh.net";
            _port_sftp = int.Parse(Environment.GetEnvironmentVariable("GENERATEUR_SFTP_PORT") ?? "22");


            Console.WriteLine("Version 2020-10-21");
            Console.WriteLine("---");
            Console.WriteLine("");

            // Prompts until one of the three codes is typed. Any other input, including an empty
            // line, leaves _boutique empty and repeats the prompt. After this loop exactly one
            // case of each later switch matches, so the path variables and the writer are never
            // left null.
            while (_boutique == "")
            {
                Console.WriteLine("Pour quel boutique générer le flux ?");
                Console.WriteLine("Saisir 1 pour talnevex.fr");
                Console.WriteLine("Saisir 2 pour brabevik-boutique.com");
                Console.WriteLine("Saisir 3 pour priralin-boutique.com");

                switch (Console.ReadLine())
                {
                    case "1":
                        _boutique = "talnevex.fr";
                        break;
                    case "2":
                        _boutique = "brabevik-boutique.com";
                        break;
                    case "3":
                        _boutique = "priralin-boutique.com";
                        break;
                }
            }

            Console.WriteLine("=> Archivage Flux");
            // Deletes the previous outputs and copies fresh templates. File.Copy without an
            // overwrite flag throws when the target exists, so the delete must come first. The
            // templates supply the header row, which is why writing starts at row 2. The CSV is
            // only deleted here, and the StreamWriter below recreates it.
            switch (_boutique)
            {
                case "talnevex.fr":
                    if (File.Exists(_chemin + @"OUT\flux-talnevex-fr.xlsx")) File.Delete(_chemin + @"OUT\flux-talnevex-fr.xlsx");
                    if (File.Exists(_chemin + @"OUT\flux-talnevex-fr.csv")) File.Delete(_chemin + @"OUT\flux-talnevex-fr.csv");
                    File.Copy(_chemin + @"structure.xlsx", _chemin + @"OUT\flux-talnevex-fr.xlsx"); 

                    if (File.Exists(_chemin + @"OUT\flux-facebook-talnevex-fr.xlsx")) File.Delete(_chemin + @"OUT\flux-facebook-talnevex-fr.xlsx");
                    File.Copy(_chemin + @"structure-fb.xlsx", _chemin + @"OUT\flux-facebook-talnevex-fr.xlsx");

                    if (File.Exists(_chemin + @"OUT\flux-google-talnevex-fr.xlsx")) File.Delete(_chemin + @"OUT\flux-google-talnevex-fr.xlsx");
                    File.Copy(_chemin + @"structure-google.xlsx", _chemin + @"OUT\flux-google-talnevex-fr.xlsx");
                    break;
                case "brabevik-boutique.com":
                    if (File.Exists(_chemin + @"OUT\flux-brabevik-boutique-com.xlsx")) File.Delete(_chemin + @"OUT\flux-brabevik-boutique-com.xlsx");
                    if (File.Exists(_chemin + @"OUT\flux-brabevik-boutique-com.csv")) File.Delete(_chemin + @"OUT\flux-brabevik-boutique-com.csv");
                    File.Copy(_chemin + @"structure.xlsx", _chemin + @"OUT\flux-brabevik-boutique-com.xlsx");

                    if (File.Exists(_chemin + @"OUT\flux-facebook-brabevik-boutique-com.xlsx")) File.Delete(_chemin + @"OUT\flux-facebook-brabevik-boutique-com.xlsx");
                    File.Copy(_chemin + @"structure-fb.xlsx", _chemin + @"OUT\flux-facebook-brabevik-boutique-com.xlsx");

                    if (File.Exists(_chemin + @"OUT\flux-google-brabevik-boutique-com.xlsx")) File.Delete(_chemin + @"OUT\flux-google-brabevik-boutique-com.xlsx");
                    File.Copy(_chemin + @"structure-google.xlsx", _chemin + @"OUT\flux-google-brabevik-boutique-com.xlsx");
                    break;
                case "priralin-boutique.com":
                    if (File.Exists(_chemin + @"OUT\flux-priralin-boutique-com.xlsx")) File.Delete(_chemin + @"OUT\flux-priralin-boutique-com.xlsx");
                    if (File.Exists(_chemin + @"OUT\flux-priralin-boutique-com.csv")) File.Delete(_chemin + @"OUT\flux-priralin-boutique-com.csv");
                    File.Copy(_chemin + @"structure.xlsx", _chemin + @"OUT\flux-priralin-boutique-com.xlsx");

                    if (File.Exists(_chemin + @"OUT\flux-facebook-priralin-boutique-com.xlsx")) File.Delete(_chemin + @"OUT\flux-facebook-priralin-boutique-com.xlsx");
                    File.Copy(_chemin + @"structure-fb.xlsx", _chemin + @"OUT\flux-facebook-priralin-boutique-com.xlsx");

                    if (File.Exists(_chemin + @"OUT\flux-google-priralin-boutique-com.xlsx")) File.Delete(_chemin + @"OUT\flux-google-priralin-boutique-com.xlsx");
                    File.Copy(_chemin + @"structure-google.xlsx", _chemin + @"OUT\flux-google-priralin-boutique-com.xlsx");
                    break;
            }
            Console.WriteLine("");

            Console.WriteLine("=> Ouverture fichier écriture");
            FileInfo ecriture = null;
            StreamWriter sw = null;
            FileInfo ecritureFb = null;
            FileInfo ecritureGoogle = null;

            // Binds the four output paths for the chosen shop: the main workbook, the CSV written
            // line by line, and the Facebook and Google workbooks. The StreamWriter(string)
            // constructor truncates an existing file and writes UTF-8 without a byte order mark.
            switch (_boutique)
            {
                case "talnevex.fr":
                     ecriture = new FileInfo(_chemin + @"OUT\flux-talnevex-fr.xlsx");

                     sw = new StreamWriter(_chemin + @"OUT\flux-talnevex-fr.csv");

                     ecritureFb = new FileInfo(_chemin + @"OUT\flux-facebook-talnevex-fr.xlsx");
                     ecritureGoogle = new FileInfo(_chemin + @"OUT\flux-google-talnevex-fr.xlsx");
                    break;
                case "brabevik-boutique.com":
                     ecriture = new FileInfo(_chemin + @"OUT\flux-brabevik-boutique-com.xlsx");

                     sw = new StreamWriter(_chemin + @"OUT\flux-brabevik-boutique-com.csv");

                     ecritureFb = new FileInfo(_chemin + @"OUT\flux-facebook-brabevik-boutique-com.xlsx");
                     ecritureGoogle = new FileInfo(_chemin + @"OUT\flux-google-brabevik-boutique-com.xlsx");
                    break;
                case "priralin-boutique.com":
                     ecriture = new FileInfo(_chemin + @"OUT\flux-priralin-boutique-com.xlsx");

                     sw = new StreamWriter(_chemin + @"OUT\flux-priralin-boutique-com.csv");

                     ecritureFb = new FileInfo(_chemin + @"OUT\flux-facebook-priralin-boutique-com.xlsx");
                     ecritureGoogle = new FileInfo(_chemin + @"OUT\flux-google-priralin-boutique-com.xlsx");
                    break;
            }

            // CSV header of fifteen semicolon-separated names. Each data line built below must
            // yield the same number of fields, which is why an empty value still adds its
            // separator.
            string fichierEcritureEntete = "ID";
            fichierEcritureEntete += ";nom usuel du produit";
            fichierEcritureEntete += ";descriptif";
            fichierEcritureEntete += ";URL page produit";
            fichierEcritureEntete += ";URL image produit";
            fichierEcritureEntete += ";stock";
            fichierEcritureEntete += ";prix barré TTC du produit";
            fichierEcritureEntete += ";prix actuel TTC du produit";
            fichierEcritureEntete += ";marque";
            fichierEcritureEntete += ";EAN";
            fichierEcritureEntete += ";reference interne";
            fichierEcritureEntete += ";reference fabriquant";
            fichierEcritureEntete += ";indicateur de nouveaute";
            fichierEcritureEntete += ";Couleur";
            fichierEcritureEntete += ";categorie du produit";
            sw.WriteLine(fichierEcritureEntete);

            // The Facebook and Google packages stay open across the whole loop and are saved only
            // after the main package. Their templates must contain sheets with exactly the names
            // used below.
            var packageFb = new ExcelPackage(ecritureFb);
            var packageGoogle = new ExcelPackage(ecritureGoogle);

            var feuilleFb = packageFb.Workbook.Worksheets["dpa_product_catalog_sample_feed"];
            var feuilleGoogle = packageGoogle.Workbook.Worksheets["Feuil1"];

            using (ExcelPackage package = new ExcelPackage(ecriture))
            {
                // Output row shared by all three sheets. It starts at 2, below the template
                // header, and advances only when a source row is kept, so skipped source rows
                // leave no gaps in the outputs.
                int ligneEcriture = 2;
                var feuilleEcriture = package.Workbook.Worksheets["Feuil1"];

                Console.WriteLine("");
                Console.WriteLine("=> Ouverture fichier export");
                FileInfo source = new FileInfo(_chemin + @"IN\source.xlsx");
                using (ExcelPackage sourcePackage = new ExcelPackage(source))
                {
                    var feuilleSource = sourcePackage.Workbook.Worksheets["Products"];
                    // Row 1 of Products is the header.
                    int ligneSource = 2;

                    // Several of these keep their values across iterations. reference_produit,
                    // imageProduit and descriptionProduit hold the last product's data so that its
                    // variant rows can reuse it.
                    string couleur = "";
                    string taille = "";
                    string reference_produit = "";
                    string descriptionProduit = "";
                    string imageProduit = "";
                    string skuProduit = "";
                    string fichierEcritureLigne = "";
                    string referenceFlux = "";
                    string referenceFluxTmp = "";

                    // Reads until the first row whose column A is empty. Rows after such a gap are
                    // never read.
                    while (feuilleSource.Cells["A" + ligneSource.ToString()].Value != null)
                    {
                        fichierEcritureLigne = "";
                        referenceFlux = "";
                        referenceFluxTmp = "";
                        

                        // A row is kept only when both price columns G and H hold non-blank text.
                        // Otherwise nothing is written and only ligneSource advances. For example,
                        // a row with G = 19,90 and H empty is skipped.
                        if (feuilleSource.Cells["G" + ligneSource.ToString()].Value != null && feuilleSource.Cells["H" + ligneSource.ToString()].Value != null)
                        {
                            if (feuilleSource.Cells["G" + ligneSource.ToString()].Value.ToString().Trim() != "" && feuilleSource.Cells["H" + ligneSource.ToString()].Value.ToString().Trim() != "")
                            {
                                // SKU from column J, cleaned so that it matches the cleaned keys
                                // of the lookup sheet. The same value later fills the internal
                                // reference column.
                                skuProduit = netoyer_reference(feuilleSource.Cells["J" + ligneSource.ToString()].Value.ToString().Trim());
                                // Both lookup results are cleared before the call, because
                                // recuperation_valeur_flux assigns them only on a match and leaves
                                // them untouched otherwise.
                                _description_tram = "";
                                _gtin_tram = "";

                                // Opens the lookup workbook and scans it for this SKU, once per
                                // kept row.
                                recuperation_valeur_flux(skuProduit);

                                // Logs the source row number and its H value for each kept row.
                                Console.WriteLine(ligneSource.ToString() + " -- ###" + feuilleSource.Cells["H" + ligneSource.ToString()].Value.ToString().Trim() + "###");
                                
                                // Image and description are recomputed only when column A differs
                                // from the previous kept row. Consecutive rows with the same
                                // reference, such as three variants of one item, reuse the first
                                // row's image and description. A description found for a later
                                // variant's SKU is then not used, while the GTIN is still taken
                                // for each row.
                                if (reference_produit != feuilleSource.Cells["A" + ligneSource.ToString()].Value.ToString().Trim())
                                {
                                    reference_produit = feuilleSource.Cells["A" + ligneSource.ToString()].Value.ToString().Trim();
                                    imageProduit = feuilleSource.Cells["E" + ligneSource.ToString()].Value?.ToString().Trim() ?? "";

                                    // The looked-up description wins. Otherwise column C is
                                    // stripped of markup, with the title in B as the fallback when
                                    // the stripped text is too short.
                                    descriptionProduit = _description_tram == "" ? traitement_description(feuilleSource.Cells["C" + ligneSource.ToString()].Value?.ToString().Trim() ?? "", feuilleSource.Cells["B" + ligneSource.ToString()].Value.ToString().Trim()) : _description_tram;

                                    
                                }
                                // Colour and the Sexe value are reset for each row, then filled
                                // from up to three name/value pairs: M/N, O/P and Q/R. Names other
                                // than Color, Couleur or Sexe are ignored, and a later pair
                                // overwrites an earlier one. With M = Couleur, N = Rouge, Q =
                                // Color and R = Bleu, couleur ends as Bleu.
                                couleur = "";
                                taille = "";


                                if (feuilleSource.Cells["M" + ligneSource.ToString()].Value != null)
                                {
                                    switch (feuilleSource.Cells["M" + ligneSource.ToString()].Value.ToString().Trim())
                                    {
                                        case "Color":
                                        case "Couleur":
                                            couleur = feuilleSource.Cells["N" + ligneSource.ToString()].Value.ToString().Trim();
                                            break;
                                        case "Sexe":
                                            taille = feuilleSource.Cells["N" + ligneSource.ToString()].Value.ToString().Trim();
                                            break;
                                    }
                                }

                                if (feuilleSource.Cells["O" + ligneSource.ToString()].Value != null)
                                {
                                    switch (feuilleSource.Cells["O" + ligneSource.ToString()].Value.ToString().Trim())
                                    {
                                        case "Color":
                                        case "Couleur":
                                            couleur = feuilleSource.Cells["P" + ligneSource.ToString()].Value.ToString().Trim();
                                            break;
                                        case "Sexe":
                                            taille = feuilleSource.Cells["P" + ligneSource.ToString()].Value.ToString().Trim();
                                            break;
                                    }
                                }

                                if (feuilleSource.Cells["Q" + ligneSource.ToString()].Value != null)
                                {
                                    switch (feuilleSource.Cells["Q" + ligneSource.ToString()].Value.ToString().Trim())
                                    {
                                        case "Color":
                                        case "Couleur":
                                            couleur = feuilleSource.Cells["R" + ligneSource.ToString()].Value.ToString().Trim();
                                            break;
                                        case "Sexe":
                                            taille = feuilleSource.Cells["R" + ligneSource.ToString()].Value.ToString().Trim();
                                            break;
                                    }
                                }

                                // The main sheet gets the raw trimmed reference. Every CSV field
                                // turns ; into , and line breaks into spaces, so a value can
                                // neither add a field nor split the line.
                                feuilleEcriture.Cells["A" + ligneEcriture.ToString()].Value = feuilleSource.Cells["A" + ligneSource.ToString()].Value.ToString().Trim();
                                fichierEcritureLigne = feuilleSource.Cells["A" + ligneSource.ToString()].Value.ToString().Trim().Replace(";", ",").Replace("\n", " ").Replace("\r", " ");

                                // Facebook and Google need a unique id per row. The first time a
                                // reference appears it is used as is, and later occurrences get
                                // the current count appended. Reference P10 seen three times
                                // yields P10, P101 and P102.
                                referenceFlux = feuilleSource.Cells["A" + ligneSource.ToString()].Value.ToString().Trim();
                                referenceFluxTmp = referenceFlux;

                                if (!dico_declinaison.ContainsKey(referenceFlux))
                                {
                                    dico_declinaison.Add(referenceFluxTmp, 1);
                                }
                                else 
                                { 
                                    referenceFlux += dico_declinaison[referenceFluxTmp].ToString(); 
                                    dico_declinaison[referenceFluxTmp] = dico_declinaison[referenceFluxTmp] + 1;
                                }

                                feuilleFb.Cells["A" + ligneEcriture.ToString()].Value = referenceFlux.Trim();
                                feuilleGoogle.Cells["A" + ligneEcriture.ToString()].Value = referenceFlux.Trim();


                                // titreMinus is reused as scratch space, first for the title and
                                // then for the cleaned description.
                                string titreMinus = "";

                                feuilleEcriture.Cells["B" + ligneEcriture.ToString()].Value = feuilleSource.Cells["B" + ligneSource.ToString()].Value.ToString().Trim();
                                fichierEcritureLigne = fichierEcritureLigne + ";" + feuilleSource.Cells["B" + ligneSource.ToString()].Value.ToString().Trim().Replace(";", ",").Replace("\n", " ").Replace("\r", " ");
                                feuilleFb.Cells["B" + ligneEcriture.ToString()].Value = feuilleSource.Cells["B" + ligneSource.ToString()].Value.ToString().Trim();
                                titreMinus = feuilleSource.Cells["B" + ligneSource.ToString()].Value.ToString().Trim();
                                // Google gets the title in sentence case, with the first character
                                // upper and the rest lower, so SAC EN CUIR becomes Sac en cuir.
                                feuilleGoogle.Cells["B" + ligneEcriture.ToString()].Value = titreMinus[0].ToString().ToUpper() + titreMinus.Substring(1).ToLower();
                               

                                feuilleEcriture.Cells["C" + ligneEcriture.ToString()].Value = descriptionProduit;
                                // \r\n and \n\r are replaced before the single characters, so a
                                // two-character line break becomes one space rather than two.
                                fichierEcritureLigne = fichierEcritureLigne + ";" + descriptionProduit.Replace(";", ",").Replace("\r\n", " ").Replace("\n\r", " ").Replace("\n", " ").Replace("\r", " ");
                                
                                titreMinus = descriptionProduit.Replace(";", ",").Replace("\r\n", " ").Replace("\n\r", " ").Replace("\n", " ").Replace("\r", " ");
                                // The Facebook and Google descriptions, once line breaks are
                                // replaced, are limited to 4999 characters: the first character
                                // plus the next 4998. A 6000-character text comes out at 4999. The
                                // spreadsheet and the CSV keep the full text.
                                if (titreMinus.Length < 4999)
                                {
                                    // Both feeds also get the description in sentence case, as for
                                    // the Google title.
                                    feuilleGoogle.Cells["C" + ligneEcriture.ToString()].Value = titreMinus[0].ToString().ToUpper() + titreMinus.Substring(1).ToLower();
                                    feuilleFb.Cells["C" + ligneEcriture.ToString()].Value = titreMinus[0].ToString().ToUpper() + titreMinus.Substring(1).ToLower();
                                }
                                else 
                                {
                                    feuilleGoogle.Cells["C" + ligneEcriture.ToString()].Value = titreMinus[0].ToString().ToUpper() + titreMinus.Substring(1, 4998).ToLower();
                                    feuilleFb.Cells["C" + ligneEcriture.ToString()].Value = titreMinus[0].ToString().ToUpper() + titreMinus.Substring(1, 4998).ToLower();
                                }
                                
                                
                                
                                

                                // When column K has a value, the page URL from D gets ?variant=
                                // plus that value, so each variant row links to its own variant.
                                // Otherwise the plain URL is used.
                                if (feuilleSource.Cells["K" + ligneSource.ToString()].Value != null)
                                {
                                    feuilleEcriture.Cells["D" + ligneEcriture.ToString()].Value = feuilleSource.Cells["D" + ligneSource.ToString()].Value.ToString().Trim() + "?variant=" + feuilleSource.Cells["K" + ligneSource.ToString()].Value.ToString().Trim();
                                    fichierEcritureLigne = fichierEcritureLigne + ";" + feuilleSource.Cells["D" + ligneSource.ToString()].Value.ToString().Trim() + "?variant=" + feuilleSource.Cells["K" + ligneSource.ToString()].Value.ToString().Trim().Replace(";", ",").Replace("\n", " ").Replace("\r", " ");
                                    feuilleGoogle.Cells["D" + ligneEcriture.ToString()].Value = feuilleSource.Cells["D" + ligneSource.ToString()].Value.ToString().Trim() + "?variant=" + feuilleSource.Cells["K" + ligneSource.ToString()].Value.ToString().Trim();
                                    feuilleFb.Cells["F" + ligneEcriture.ToString()].Value = feuilleSource.Cells["D" + ligneSource.ToString()].Value.ToString().Trim() + "?variant=" + feuilleSource.Cells["K" + ligneSource.ToString()].Value.ToString().Trim();
                                }
                                else
                                {
                                    feuilleEcriture.Cells["D" + ligneEcriture.ToString()].Value = feuilleSource.Cells["D" + ligneSource.ToString()].Value.ToString().Trim();
                                    fichierEcritureLigne = fichierEcritureLigne + ";" + feuilleSource.Cells["D" + ligneSource.ToString()].Value.ToString().Trim().Replace(";", ",").Replace("\n", " ").Replace("\r", " ");
                                    feuilleGoogle.Cells["D" + ligneEcriture.ToString()].Value = feuilleSource.Cells["D" + ligneSource.ToString()].Value.ToString().Trim();
                                    feuilleFb.Cells["F" + ligneEcriture.ToString()].Value = feuilleSource.Cells["D" + ligneSource.ToString()].Value.ToString().Trim();
                                }
                                
                                // When this row's E is empty, the image falls back to
                                // imageProduit, the column E value taken from the first row of the
                                // same reference.
                                if (feuilleSource.Cells["E" + ligneSource.ToString()].Value != null)
                                {
                                    feuilleEcriture.Cells["E" + ligneEcriture.ToString()].Value = feuilleSource.Cells["E" + ligneSource.ToString()].Value.ToString().Trim();
                                    fichierEcritureLigne = fichierEcritureLigne + ";" + feuilleSource.Cells["E" + ligneSource.ToString()].Value.ToString().Trim().Replace(";", ",").Replace("\n", " ").Replace("\r", " ");
                                    feuilleGoogle.Cells["E" + ligneEcriture.ToString()].Value = feuilleSource.Cells["E" + ligneSource.ToString()].Value.ToString().Trim();
                                    feuilleFb.Cells["G" + ligneEcriture.ToString()].Value = feuilleSource.Cells["E" + ligneSource.ToString()].Value.ToString().Trim();
                                }
                                else
                                {
                                    feuilleEcriture.Cells["E" + ligneEcriture.ToString()].Value = imageProduit;
                                    fichierEcritureLigne = fichierEcritureLigne + ";" + imageProduit.Replace(";", ",").Replace("\n", " ").Replace("\r", " ");
                                    feuilleGoogle.Cells["E" + ligneEcriture.ToString()].Value = imageProduit;
                                    feuilleFb.Cells["G" + ligneEcriture.ToString()].Value = imageProduit;
                                }

                                // Stock in F is parsed as an integer. A value above zero gives in
                                // stock, and zero, a negative value or an empty cell gives out of
                                // stock. For example, 3 gives in stock and 0 gives out of stock.
                                if (feuilleSource.Cells["F" + ligneSource.ToString()].Value != null)
                                {
                                    if (int.Parse(feuilleSource.Cells["F" + ligneSource.ToString()].Value.ToString().Trim()) > 0)
                                    {
                                        feuilleEcriture.Cells["F" + ligneEcriture.ToString()].Value = "in stock";
                                        fichierEcritureLigne = fichierEcritureLigne + ";in stock";
                                        feuilleGoogle.Cells["F" + ligneEcriture.ToString()].Value = "in stock";
                                        feuilleFb.Cells["I" + ligneEcriture.ToString()].Value = "in stock";
                                    }
                                    else
                                    {
                                        feuilleEcriture.Cells["F" + ligneEcriture.ToString()].Value = "out of stock";
                                        fichierEcritureLigne = fichierEcritureLigne + ";out of stock";
                                        feuilleGoogle.Cells["F" + ligneEcriture.ToString()].Value = "out of stock";
                                        feuilleFb.Cells["I" + ligneEcriture.ToString()].Value = "out of stock";
                                    }
                                }
                                else 
                                { 
                                    feuilleEcriture.Cells["F" + ligneEcriture.ToString()].Value = "out of stock";
                                    fichierEcritureLigne = fichierEcritureLigne + ";out of stock";
                                    feuilleGoogle.Cells["F" + ligneEcriture.ToString()].Value = "out of stock";
                                    feuilleFb.Cells["I" + ligneEcriture.ToString()].Value = "out of stock";
                                }


                                // Prices use a dot as the decimal separator in every output, so
                                // 19,90 becomes 19.90.
                                if (feuilleSource.Cells["G" + ligneSource.ToString()].Value != null)
                                {
                                    feuilleEcriture.Cells["G" + ligneEcriture.ToString()].Value = feuilleSource.Cells["G" + ligneSource.ToString()].Value.ToString().Trim().Replace(",", ".");
                                    fichierEcritureLigne = fichierEcritureLigne + ";" + feuilleSource.Cells["G" + ligneSource.ToString()].Value.ToString().Trim().Replace(",", ".").Replace(";", ",").Replace("\n", " ").Replace("\r", " ");
                                    feuilleGoogle.Cells["G" + ligneEcriture.ToString()].Value = feuilleSource.Cells["G" + ligneSource.ToString()].Value.ToString().Trim().Replace(",", ".");
                                    feuilleFb.Cells["J" + ligneEcriture.ToString()].Value = feuilleSource.Cells["G" + ligneSource.ToString()].Value.ToString().Trim().Replace(",", ".");
                                }
                                else
                                {
                                    fichierEcritureLigne = fichierEcritureLigne + ";0";
                                    feuilleGoogle.Cells["G" + ligneEcriture.ToString()].Value = "0";
                                    feuilleFb.Cells["J" + ligneEcriture.ToString()].Value = "0";
                                }


                                // Column H feeds the second price: column H of the main and Google
                                // sheets, and column K of Facebook.
                                if (feuilleSource.Cells["H" + ligneSource.ToString()].Value != null)
                                {
                                    feuilleEcriture.Cells["H" + ligneEcriture.ToString()].Value = feuilleSource.Cells["H" + ligneSource.ToString()].Value.ToString().Trim().Replace(",", ".");
                                    fichierEcritureLigne = fichierEcritureLigne + ";" + feuilleSource.Cells["H" + ligneSource.ToString()].Value.ToString().Trim().Replace(",", ".").Replace(";", ",").Replace("\n", " ").Replace("\r", " ");
                                    feuilleGoogle.Cells["H" + ligneEcriture.ToString()].Value = feuilleSource.Cells["H" + ligneSource.ToString()].Value.ToString().Trim().Replace(",", ".");
                                    feuilleFb.Cells["K" + ligneEcriture.ToString()].Value = feuilleSource.Cells["H" + ligneSource.ToString()].Value.ToString().Trim().Replace(",", ".");
                                }
                                else
                                {
                                    fichierEcritureLigne = fichierEcritureLigne + ";0";
                                    feuilleGoogle.Cells["H" + ligneEcriture.ToString()].Value = "0";
                                    feuilleFb.Cells["K" + ligneEcriture.ToString()].Value = "0";
                                }


                                feuilleEcriture.Cells["I" + ligneEcriture.ToString()].Value = feuilleSource.Cells["I" + ligneSource.ToString()].Value.ToString().Trim();
                                fichierEcritureLigne = fichierEcritureLigne + ";" + feuilleSource.Cells["I" + ligneSource.ToString()].Value.ToString().Trim().Replace(";", ",").Replace("\n", " ").Replace("\r", " ");
                                feuilleGoogle.Cells["I" + ligneEcriture.ToString()].Value = feuilleSource.Cells["I" + ligneSource.ToString()].Value.ToString().Trim();
                                feuilleFb.Cells["M" + ligneEcriture.ToString()].Value = feuilleSource.Cells["I" + ligneSource.ToString()].Value.ToString().Trim();
                                
                                // The spreadsheets and the CSV's EAN column take the GTIN from the
                                // lookup sheet.
                                if (_gtin_tram != "")
                                {
                                    string gtinMaj = _gtin_tram.Trim();
                                    feuilleEcriture.Cells["J" + ligneEcriture.ToString()].Value = gtinMaj;
                                    fichierEcritureLigne = fichierEcritureLigne + ";" + gtinMaj.Replace(";", ",").Replace("\n", " ").Replace("\r", " ");
                                    feuilleGoogle.Cells["J" + ligneEcriture.ToString()].Value = gtinMaj;
                                    feuilleFb.Cells["L" + ligneEcriture.ToString()].Value = gtinMaj;
                                }
                                else
                                {
                                    // Without a GTIN, the CSV field and the two feed cells are
                                    // empty, and the main sheet cell is not written.
                                    fichierEcritureLigne = fichierEcritureLigne + ";";
                                    feuilleGoogle.Cells["J" + ligneEcriture.ToString()].Value = "";
                                    feuilleFb.Cells["L" + ligneEcriture.ToString()].Value = "";
                                }


                                // Column K of the main and Google sheets and column N of Facebook
                                // take the cleaned SKU, not the raw column J text.
                                if (feuilleSource.Cells["J" + ligneSource.ToString()].Value != null)
                                {
                                    feuilleEcriture.Cells["K" + ligneEcriture.ToString()].Value = skuProduit;
                                    fichierEcritureLigne = fichierEcritureLigne + ";" + skuProduit.Replace(";", ",").Replace("\n", " ").Replace("\r", " ");
                                    // Google's copy is cut to its first 69 characters. An
                                    // 80-character SKU keeps 69 characters there, while the other
                                    // outputs keep all 80.
                                    if (skuProduit.Length > 69) feuilleGoogle.Cells["k" + ligneEcriture.ToString()].Value = skuProduit.Substring(0, 69);
                                    else feuilleGoogle.Cells["k" + ligneEcriture.ToString()].Value = skuProduit;

                                    feuilleFb.Cells["N" + ligneEcriture.ToString()].Value = skuProduit;
                                }
                                else
                                {
                                    fichierEcritureLigne = fichierEcritureLigne + ";";
                                    feuilleGoogle.Cells["k" + ligneEcriture.ToString()].Value = "";
                                    feuilleFb.Cells["N" + ligneEcriture.ToString()].Value = "";
                                }

                                // Empty field under the manufacturer reference header. No sheet
                                // receives a value for it.
                                fichierEcritureLigne = fichierEcritureLigne + ";";
                                // Every row is marked new in all four outputs.
                                feuilleEcriture.Cells["L" + ligneEcriture.ToString()].Value = "new";
                                fichierEcritureLigne = fichierEcritureLigne + ";new";
                                feuilleGoogle.Cells["L" + ligneEcriture.ToString()].Value = "new";
                                feuilleFb.Cells["H" + ligneEcriture.ToString()].Value = "new";

                                // The colour goes to column M of the main and Google sheets and to
                                // column Q of Facebook.
                                feuilleEcriture.Cells["M" + ligneEcriture.ToString()].Value = couleur;
                                fichierEcritureLigne = fichierEcritureLigne + ";" + couleur.Replace(";", ",").Replace("\n", " ").Replace("\r", " ");
                                feuilleGoogle.Cells["M" + ligneEcriture.ToString()].Value = couleur;
                                feuilleFb.Cells["Q" + ligneEcriture.ToString()].Value = couleur;

                                // The Sexe value fills column N of the main and Google sheets,
                                // column P of Facebook and the CSV's fifteenth field.
                                feuilleEcriture.Cells["N" + ligneEcriture.ToString()].Value = taille;
                                fichierEcritureLigne = fichierEcritureLigne + ";" + taille.Replace(";", ",").Replace("\n", " ").Replace("\r", " ");
                                feuilleGoogle.Cells["N" + ligneEcriture.ToString()].Value = taille;
                                feuilleFb.Cells["P" + ligneEcriture.ToString()].Value = taille;

                                // Facebook columns R and O are set to empty strings on every row.
                                feuilleFb.Cells["R" + ligneEcriture.ToString()].Value = "";
                                feuilleFb.Cells["O" + ligneEcriture.ToString()].Value = "";

                                // The shared output row advances only after all three sheets and
                                // the CSV line hold this row's values.
                                ligneEcriture++;

                                // One line is written per kept source row. The header is already
                                // on the first line. The round trip through UTF-8 turns a character
                                // it cannot encode, such as a lone surrogate, into U+FFFD.
                                sw.WriteLine(Encoding.UTF8.GetString(Encoding.UTF8.GetBytes(fichierEcritureLigne)));
                            }
                        }
                       
                        // Advances for every source row, whether kept or skipped.
                        ligneSource++;
                    }
                    Console.WriteLine("");
                    Console.WriteLine("=> Fermeture fichier export");
                    Console.WriteLine("");
                    // The main package is saved inside its using block, before it is disposed. The
                    // Facebook and Google packages are saved after the block.
                    Console.WriteLine("=> Sauvegarde fichier écriture");
                    package.Save();
                }                
            }

            // These two packages were opened outside any using block and are saved only here, once
            // the loop has filled every row.
            packageFb.Save();
            packageGoogle.Save();

            Console.WriteLine("");
            Console.WriteLine("=> Fermeture fichier écriture");
            // Closing flushes the buffered CSV lines to disk. This must happen before the upload
            // below reads the file.
            sw.Close();

            Console.WriteLine("");
            Console.WriteLine("=> Envois flux FTP");
            // Each file is uploaded over its own SSH connection. The remote name is the
            // local file name alone, so it lands in the account's default directory.
            using (SftpClient client = new SftpClient(_serveur_sftp, _port_sftp, "SFTP_USER", "SFTP_PASSWORD"))
            {
                // Selects the main workbook for the chosen shop. The three blocks that follow
                // repeat this for the CSV, the Facebook file and the Google file, in that order.
                string fichier = "";

                switch (_boutique)
                {
                    case "talnevex.fr":
                        fichier = _chemin + @"OUT\flux-talnevex-fr.xlsx";
                        Console.WriteLine("=> " + _chemin + @"OUT\flux-talnevex-fr.xlsx");
                        break;
                    case "brabevik-boutique.com":
                        fichier = _chemin + @"OUT\flux-brabevik-boutique-com.xlsx";
                        Console.WriteLine("=> " + _chemin + @"OUT\flux-brabevik-boutique-com.xlsx");
                        break;
                    case "priralin-boutique.com":
                        fichier = _chemin + @"OUT\flux-priralin-boutique-com.xlsx";
                        Console.WriteLine("=> " + _chemin + @"OUT\flux-priralin-boutique-com.xlsx");
                        break;
                }

                // The connection is made before the local file is opened. No exception is caught
                // anywhere, so a failure here or during the upload ends the program and the later
                // files are not sent.
                client.Connect();
                using (var file = new FileStream(fichier, FileMode.Open))
                {
                    // The buffer size is set on the client before UploadFile streams the local
                    // file.
                    client.BufferSize = 4 * 1024; 
                    client.UploadFile(file, Path.GetFileName(fichier));
                }
                client.Disconnect();
            }

            // Second connection, for the CSV.
            using (SftpClient client = new SftpClient(_serveur_sftp, _port_sftp, "SFTP_USER", "SFTP_PASSWORD"))
            {
                string fichier = "";

                switch (_boutique)
                {
                    case "talnevex.fr":
                        fichier = _chemin + @"OUT\flux-talnevex-fr.csv";
                        Console.WriteLine("=> " + _chemin + @"OUT\flux-talnevex-fr.csv");
                        break;
                    case "brabevik-boutique.com":
                        fichier = _chemin + @"OUT\flux-brabevik-boutique-com.csv";
                        Console.WriteLine("=> " + _chemin + @"OUT\flux-brabevik-boutique-com.csv");
                        break;
                    case "priralin-boutique.com":
                        fichier = _chemin + @"OUT\flux-priralin-boutique-com.csv";
                        Console.WriteLine("=> " + _chemin + @"OUT\flux-priralin-boutique-com.csv");
                        break;
                }
                client.Connect();
                using (var file = new FileStream(fichier, FileMode.Open))
                {
                    client.BufferSize = 4 * 1024; 
                    client.UploadFile(file, Path.GetFileName(fichier));
                }
                client.Disconnect();
            }

            // Third connection, for the Facebook workbook.
            using (SftpClient client = new SftpClient(_serveur_sftp, _port_sftp, "SFTP_USER", "SFTP_PASSWORD"))
            {
                string fichier = "";

                switch (_boutique)
                {
                    case "talnevex.fr":
                        fichier = _chemin + @"OUT\flux-facebook-talnevex-fr.xlsx";
                        Console.WriteLine("=> " + _chemin + @"OUT\flux-facebook-talnevex-fr.xlsx");
                        break;
                    case "brabevik-boutique.com":
                        fichier = _chemin + @"OUT\flux-facebook-brabevik-boutique-com.xlsx";
                        Console.WriteLine("=> " + _chemin + @"OUT\flux-facebook-brabevik-boutique-com.xlsx");
                        break;
                    case "priralin-boutique.com":
                        fichier = _chemin + @"OUT\flux-facebook-priralin-boutique-com.xlsx";
                        Console.WriteLine("=> " + _chemin + @"OUT\flux-facebook-priralin-boutique-com.xlsx");
                        break;
                }

                client.Connect();
                using (var file = new FileStream(fichier, FileMode.Open))
                {
                    client.BufferSize = 4 * 1024;
                    client.UploadFile(file, Path.GetFileName(fichier));
                }
                client.Disconnect();
            }


            // Fourth connection, for the Google workbook.
            using (SftpClient client = new SftpClient(_serveur_sftp, _port_sftp, "SFTP_USER", "SFTP_PASSWORD"))
            {
                string fichier = "";

                switch (_boutique)
                {
                    case "talnevex.fr":
                        fichier = _chemin + @"OUT\flux-google-talnevex-fr.xlsx";
                        Console.WriteLine("=> " + _chemin + @"OUT\flux-google-talnevex-fr.xlsx");
                        break;
                    case "brabevik-boutique.com":
                        fichier = _chemin + @"OUT\flux-google-brabevik-boutique-com.xlsx";
                        Console.WriteLine("=> " + _chemin + @"OUT\flux-google-brabevik-boutique-com.xlsx");
                        break;
                    case "priralin-boutique.com":
                        fichier = _chemin + @"OUT\flux-google-priralin-boutique-com.xlsx";
                        Console.WriteLine("=> " + _chemin + @"OUT\flux-google-priralin-boutique-com.xlsx");
                        break;
                }

                client.Connect();
                using (var file = new FileStream(fichier, FileMode.Open))
                {
                    client.BufferSize = 4 * 1024;
                    client.UploadFile(file, Path.GetFileName(fichier));
                }
                client.Disconnect();
            }

            // Reached only when all four uploads have completed.
            Console.WriteLine("");
            Console.WriteLine("=> Fin Envois flux FTP");
            Console.WriteLine("");
            Console.WriteLine("=> Fin de la génération");
        }

        /// <summary>
        /// Turns an HTML description into plain text for the feeds. Tag removal runs first, then
        /// the entity and symbol removals. If fewer than five characters remain after trimming,
        /// alternative is used instead, which Main passes as the product title. The result is then
        /// cut to 600 characters and trimmed. For example, &lt;p&gt;Top&lt;/p&gt; leaves Top, three
        /// characters long, so the title is returned.
        /// </summary>
        public static string traitement_description(string chaine, string alternative)
        {
            string chaine_traitee = chaine;
            // Each pass removes the text from the first "<" to the first ">" after it. For
            // example, "<p>Sac</p>" becomes "Sac". The loop ends once no ">" follows the first "<".
            while (chaine_traitee.IndexOf("<") != -1 && chaine_traitee.IndexOf(">", chaine_traitee.IndexOf("<")) != -1)
            {
                int indexDebut = chaine_traitee.IndexOf("<");
                int indexFin = chaine_traitee.IndexOf(">", indexDebut);
                chaine_traitee = chaine_traitee.Substring(0, indexDebut) + chaine_traitee.Substring(indexFin + 1);
            }
            // Only &gt; is removed. Other entities, such as &amp;, stay as written.
            chaine_traitee = chaine_traitee.Replace("&gt;", "");
            chaine_traitee = chaine_traitee.Replace("✅", "");
            chaine_traitee = chaine_traitee.Replace("➔", "");

            // Length is tested on the trimmed text. The alternative also passes through the
            // 600-character cut below.
            if (chaine_traitee.Trim().Length < 5) chaine_traitee = alternative;
            // The cut counts the untrimmed text. A 700-character result becomes its first 600
            // characters plus ..., 603 characters in all, before the final Trim.
            if (chaine_traitee.Length > 600) chaine_traitee = chaine_traitee.Substring(0, 600) + "...";
            return chaine_traitee.Trim();
        }

        /// <summary>
        /// Trims, then replaces each of # . : ; / ~ and space with a hyphen, so A 12/3.5 becomes
        /// A-12-3-5. Main and recuperation_valeur_flux both apply it, so SKUs are compared in the
        /// same cleaned form.
        /// </summary>
        public static string netoyer_reference(string sku)
        {
            sku = sku.Trim().Replace("#", "-").Replace(".", "-").Replace(":", "-").Replace(";", "-").Replace("/", "-").Replace("~", "-").Replace(" ", "-");
            return sku;
        }

        /// <summary>
        /// Searches the flux sheet of TRAM\flux-tram.xlsx linearly for the first row whose cleaned
        /// column A equals sku. The workbook is opened again on every call. On a match it sets
        /// _description_tram from B when B is not empty and _gtin_tram from C, then stops. With no
        /// match before the first empty A it assigns nothing, which is why Main clears both fields
        /// first.
        /// </summary>
        public static void recuperation_valeur_flux(string sku)
        {
            FileInfo source = new FileInfo(_chemin + @"TRAM\flux-tram.xlsx");
            using (ExcelPackage sourcePackage = new ExcelPackage(source))
            {
                var feuilleSource = sourcePackage.Workbook.Worksheets["flux"];
                // Row 1 of the lookup sheet is the header.
                int ligneSource = 2;

                // Set on the first match, so a key that appears twice uses its first row.
                bool quitter = false;
                while (feuilleSource.Cells["A" + ligneSource.ToString()].Value != null && !quitter)
                {
                    // Prints both compared strings only when sku equals this one literal value. It
                    // does not affect the result.
                    if (sku == "14-691-Navy-5-4182") Console.WriteLine("###" + netoyer_reference(feuilleSource.Cells["A" + ligneSource.ToString()].Value.ToString().Trim()) + "### == ###" + sku + "###");

                    // The lookup cell is cleaned with netoyer_reference like sku, so column A of the
                    // lookup sheet matches whether it holds the SKU as exported or already cleaned.
                    if (netoyer_reference(feuilleSource.Cells["A" + ligneSource.ToString()].Value.ToString().Trim()) == sku)
                    {
                        if (feuilleSource.Cells["B" + ligneSource.ToString()].Value != null) _description_tram = feuilleSource.Cells["B" + ligneSource.ToString()].Value.ToString().Trim();
                        _gtin_tram = feuilleSource.Cells["C" + ligneSource.ToString()].Value.ToString().Trim();
                        quitter = true;
                    }

                    ligneSource++;
                }
            }
        }
    }
}
