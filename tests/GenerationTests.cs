/*
 * End-to-end test that runs the whole generator against a throwaway working folder and a local
 * Python SFTP stub, then checks the files it produced. The test first writes the input workbooks
 * with ecrire_feuille and copies the templates. It then starts the stub on a free port, passes the
 * folder and port through environment variables, and calls the program's entry point with scripted
 * console answers. Last, it compares each local OUT file byte for byte with the copy uploaded to
 * the stub and spot-checks cells and CSV fields.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using OfficeOpenXml;
using Xunit;

namespace ConsoleApp1.Tests
{
    public class GenerationTests
    {
        /// <summary>
        /// Four directories above the test assembly's base directory; src/ templates and the stubs/
        /// script are resolved from here.
        /// </summary>
        private static readonly string _racine = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../"));

        /// <summary>
        /// EPPlus cells are 1-based, so lignes[i][j] goes to cell (i+1, j+1) and lignes[0] becomes
        /// the header row; shorter rows simply leave their trailing cells unset.
        /// </summary>
        private static void ecrire_feuille(string fichier, string nom, object[][] lignes)
        {
            using (var package = new ExcelPackage())
            {
                var feuille = package.Workbook.Worksheets.Add(nom);
                for (int ligne = 0; ligne < lignes.Length; ligne++)
                    for (int colonne = 0; colonne < lignes[ligne].Length; colonne++)
                        feuille.Cells[ligne + 1, colonne + 1].Value = lignes[ligne][colonne];
                package.SaveAs(new FileInfo(fichier));
            }
        }

        [Fact]
        public void generation_et_envoi_des_quatre_flux()
        {
            // EPPlus needs a license context before any ExcelPackage is used, both here and inside
            // the program.
            ExcelPackage.LicenseContext = LicenseContext.NonCommercial;
            // A GUID-named folder isolates each run; the trailing "/" matters because later paths
            // are built by plain concatenation.
            string dossier = Path.Combine(Path.GetTempPath(), "generateur-" + Guid.NewGuid().ToString("N")) + "/";
            string depot = dossier + "sftp";
            // The sftp subfolder is what the stub serves, so uploaded files land in depot.
            foreach (string sous_dossier in new[] { "IN", "OUT", "TRAM", "sftp" }) Directory.CreateDirectory(dossier + sous_dossier);
            foreach (string modele in new[] { "structure.xlsx", "structure-fb.xlsx", "structure-google.xlsx" }) File.Copy(_racine + "src/" + modele, dossier + modele);
            // Both SAC12 rows share one reference with variants 1001 and 1002, and prices use a
            // decimal comma; the assertions below expect the ids SAC12/SAC121 and a Google price
            // of "49.90".
            ecrire_feuille(dossier + "IN/source.xlsx", "Products", new[]
            {
                new object[] { "Reference", "Titre", "Description", "URL", "Image", "Stock", "Prix barre", "Prix", "Marque", "SKU", "Variante", "Categorie", "Attribut", "Valeur" },
                new object[] { "SAC12", "SAC CUIR Noir", "<p>Sac en cuir</p>", "https://boutique.test/sac", "https://boutique.test/sac.jpg", 5, "59,90", "49,90", "Brabevik", "SAC 12/3.4", 1001, "Sacs", "Couleur", "Noir" },
                new object[] { "SAC12", "SAC CUIR Camel", "<p>Sac en cuir</p>", "https://boutique.test/sac", null, 0, "59,90", "49,90", "Brabevik", "SAC/CAMEL", 1002, "Sacs", "Couleur", "Camel" },
                new object[] { "PORT3", "Portefeuille", "<p>Portefeuille en cuir</p>", "https://boutique.test/portefeuille", "https://boutique.test/portefeuille.jpg", 4, "35", null, "Brabevik", "PORT3", null, "Maroquinerie" },
                new object[] { "CEIN7", "Ceinture", null, "https://boutique.test/ceinture", null, 2, "25", "20", "Brabevik", "CEIN7", null, "Maroquinerie" },
                new object[] { "BOUC9", "Boucle", "<p>Boucle</p>", "https://boutique.test/boucle", "https://boutique.test/boucle.jpg", 1, "10", "8", "Brabevik", "BOUC9", null, "Maroquinerie" },
            });
            // The first SKU is the cleaned form of the source's "SAC 12/3.4". The BOUC9
            // description is 5000 characters: 2 × 2495 letters plus five CRLF pairs. The output is
            // expected to be 4995 characters long.
            ecrire_feuille(dossier + "TRAM/flux-tram.xlsx", "flux", new[]
            {
                new object[] { "SKU", "Description", "GTIN" },
                new object[] { "SAC-12-3-4", "Description de la table TRAM", "3760000000017" },
                new object[] { "SAC/CAMEL", null, "3760000000024" },
                new object[] { "BOUC9", new string('a', 2495) + "\r\n\r\n\r\n\r\n\r\n" + new string('a', 2495), "3760000000031" },
            });

            // Port 0 makes the OS pick a free port; it is read and released so the stub can bind
            // it.
            var ecoute = new TcpListener(IPAddress.Loopback, 0);
            ecoute.Start();
            int port = ((IPEndPoint)ecoute.LocalEndpoint).Port;
            ecoute.Stop();
            var serveur = Process.Start(new ProcessStartInfo("/usr/bin/python3", "stubs/sftp_server.py " + depot + " " + port + " SFTP_USER SFTP_PASSWORD")
            {
                WorkingDirectory = _racine,
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            try
            {
                // Blocks until the stub's first output line, so the program only connects once the
                // server reports it is listening.
                Assert.Contains("listening", serveur.StandardOutput.ReadLine());
                Environment.SetEnvironmentVariable("GENERATEUR_CHEMIN", dossier);
                Environment.SetEnvironmentVariable("GENERATEUR_SFTP_SERVEUR", "127.0.0.1");
                Environment.SetEnvironmentVariable("GENERATEUR_SFTP_PORT", port.ToString());
                // Supplies the two console answers the program reads, 4 then 2.
                Console.SetIn(new StringReader("4\n2\n"));
                // Runs Main in-process and synchronously with an empty argument array, so the
                // output files exist once this returns.
                typeof(Program).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] });
            }
            finally
            {
                // Killing in finally stops the stub even when the program throws.
                serveur.Kill();
            }

            string[] noms = { "flux-brabevik-boutique-com.xlsx", "flux-brabevik-boutique-com.csv", "flux-facebook-brabevik-boutique-com.xlsx", "flux-google-brabevik-boutique-com.xlsx" };
            Assert.All(noms, nom => Assert.Equal(File.ReadAllBytes(dossier + "OUT/" + nom), File.ReadAllBytes(depot + "/" + nom)));
            // Split on ';' with no quote handling; five lines are expected in total.
            string[][] csv = File.ReadAllLines(dossier + "OUT/flux-brabevik-boutique-com.csv").Select(ligne => ligne.Split(';')).ToArray();
            using (var flux = new ExcelPackage(new FileInfo(dossier + "OUT/flux-brabevik-boutique-com.xlsx")))
            using (var facebook = new ExcelPackage(new FileInfo(dossier + "OUT/flux-facebook-brabevik-boutique-com.xlsx")))
            using (var google = new ExcelPackage(new FileInfo(dossier + "OUT/flux-google-brabevik-boutique-com.xlsx")))
            {
                var feuille = flux.Workbook.Worksheets["Feuil1"].Cells;
                var feuilleFb = facebook.Workbook.Worksheets["dpa_product_catalog_sample_feed"].Cells;
                var feuilleGoogle = google.Workbook.Worksheets["Feuil1"].Cells;

                // The second SAC12 variant is expected to get the id SAC121 in the Google and
                // Facebook feeds.
                Assert.Equal(new object[] { "SAC12", "SAC121", "SAC12", "SAC121", "SAC12" }, new[] { feuilleGoogle["A2"].Value, feuilleGoogle["A3"].Value, feuilleFb["A2"].Value, feuilleFb["A3"].Value, feuille["A3"].Value });
                Assert.Equal(5, csv.Length);
                Assert.Equal("SAC-12-3-4", feuille["K2"].Value);
                // GTINs come from the TRAM table, and the TRAM description replaces the source one
                // in C2.
                Assert.Equal(new object[] { "3760000000017", "3760000000017", "3760000000017", "3760000000017", "3760000000024", "Description de la table TRAM" },
                    new[] { feuille["J2"].Value, feuilleGoogle["J2"].Value, feuilleFb["L2"].Value, csv[1][9], csv[2][9], feuille["C2"].Value });
                Assert.Equal("49.90", feuilleGoogle["H2"].Value);
                Assert.Equal("Sac cuir noir", feuilleGoogle["B2"].Value);
                Assert.Equal("out of stock", feuilleGoogle["F3"].Value);
                Assert.Equal(new[] { "Ceinture", "" }, new[] { csv[3][2], csv[3][4] });
                Assert.Equal(4995, feuilleGoogle["C5"].Text.Length);
            }
            // Only reached when every assertion passes, so a failing run leaves its folder behind.
            Directory.Delete(dossier, true);
        }
    }
}
