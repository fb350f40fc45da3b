using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Windows.Media.Imaging;

namespace QuataNor
{
    public sealed class App : IExternalApplication
    {
        private const string Aba = "NL Barramento";

        public Result OnStartup(UIControlledApplication app)
        {
            // CreateRibbonTab throws if the tab already exists; the existing tab is then reused.
            try { app.CreateRibbonTab(Aba); } catch { }

            string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string path = Assembly.GetExecutingAssembly().Location;
            var paineis = new Dictionary<string, RibbonPanel>();

            Array catalogo;
            // A missing or unreadable library still reports success, leaving an empty tab.
            try { catalogo = Real.Catalogo(); }
            catch { return Result.Succeeded; }

            // The cap of 30 matches the proxy classes Cmd00 to Cmd29. A catalogue entry past index
            // 29 gets no button, because no class exists to route it.
            for (int i = 0; i < catalogo.Length && i < 30; i++)
            {
                object cmd = catalogo.GetValue(i);
                string id = Campo(cmd, "Id");
                string label = Campo(cmd, "Label");
                string painel = Campo(cmd, "Panel");
                string icone = Campo(cmd, "Icon");
                string dica = Campo(cmd, "Hint");

                RibbonPanel p;
                // Entries sharing a Panel name share one panel, created on first sight.
                if (!paineis.TryGetValue(painel, out p))
                {
                    p = app.CreateRibbonPanel(Aba, painel);
                    paineis[painel] = p;
                }

                // The button's class name comes from the loop index in two digits, so i = 7 gives
                // "QuataNor.Cmd07". The assembly path is this add-in, so Revit creates the proxy,
                // and the proxy looks up the same index again on click.
                var data = new PushButtonData(id, label, path, "QuataNor.Cmd" + i.ToString("00"));
                data.ToolTip = dica;
                var btn = p.AddItem(data) as PushButton;
                if (btn != null)
                {
                    string dirAssets = Path.Combine(dir, "assets");
                    btn.LargeImage = Icone(dirAssets, icone, 32);
                    btn.Image = Icone(dirAssets, icone, 16);
                }
            }

            // Inicio and Paleta are optional and guarded separately, so a failure in one does not
            // skip the other.
            try
            {
                Type inicio = Real.Carregar().GetType("PeldaRel.Inicio");
                if (inicio != null)
                {
                    MethodInfo m = inicio.GetMethod("Registrar");
                    m.Invoke(null, new object[] { app });
                }
            }
            catch { }

            try
            {
                Type paleta = Real.Carregar().GetType("PeldaRel.Paleta");
                if (paleta != null)
                {
                    MethodInfo m = paleta.GetMethod("Registrar");
                    m.Invoke(null, new object[] { app });
                }
            }
            catch { }

            return Result.Succeeded;
        }

        public Result OnShutdown(UIControlledApplication app) { return Result.Succeeded; }

        /// <summary>
        /// Returns "" when the public field is absent or does not hold a string, so callers never
        /// see null.
        /// </summary>
        internal static string Campo(object o, string nome)
        {
            FieldInfo f = o.GetType().GetField(nome);
            return f == null ? "" : (f.GetValue(o) as string) ?? "";
        }

        private static BitmapImage Icone(string pasta, string nome, int px)
        {
            try
            {
                // Name "x" at 32 px resolves to "x-32.png". A missing file leaves the button
                // without that image.
                string caminho = Path.Combine(pasta, nome + "-" + px + ".png");
                if (!File.Exists(caminho)) return null;
                var bmp = new BitmapImage();
                bmp.BeginInit();
                // OnLoad reads the whole file during EndInit so it is not held open. Freeze lets
                // the image be used from other threads.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.UriSource = new Uri(caminho, UriKind.Absolute);
                bmp.EndInit();
                bmp.Freeze();
                return bmp;
            }
            catch { return null; }
        }
    }

    internal static class Real
    {
        private static Assembly carregada;
        private static DateTime versao;
        private const string Semente = "<SEMENTE_DO_PACOTE>";

        public static Assembly Carregar()
        {
            string dir = Path.GetDirectoryName(typeof(Real).Assembly.Location);
            string cifrada = Path.Combine(dir, "PeldaRel.bin");
            string plana = Path.Combine(dir, "PeldaRel.dll");
            // When both files are present, the .bin file wins over the .dll.
            bool usarCifrada = File.Exists(cifrada);
            string arquivo = usarCifrada ? cifrada : plana;
            var quando = File.GetLastWriteTimeUtc(arquivo);
            // Any change to the write time triggers a reload, not only a newer one. Loading from
            // bytes keeps no lock on the file, so it can be replaced while the application runs.
            if (carregada == null || quando != versao)
            {
                var bruto = File.ReadAllBytes(arquivo);
                carregada = Assembly.Load(usarCifrada ? Abrir(bruto) : bruto);
                versao = quando;
            }
            return carregada;
        }

        /// <summary>
        /// Expected layout: a 16-byte IV, then AES ciphertext of gzip-compressed assembly bytes.
        /// Input shorter than 16 bytes throws at the copy.
        /// </summary>
        private static byte[] Abrir(byte[] dados)
        {
            using (var aes = System.Security.Cryptography.Aes.Create())
            {
                using (var sha = System.Security.Cryptography.SHA256.Create())
                    aes.Key = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(Semente));
                var iv = new byte[16];
                Array.Copy(dados, 0, iv, 0, 16);
                aes.IV = iv;
                using (var cifrador = aes.CreateDecryptor())
                using (var corpo = new MemoryStream(dados, 16, dados.Length - 16))
                using (var cripto = new System.Security.Cryptography.CryptoStream(corpo, cifrador, System.Security.Cryptography.CryptoStreamMode.Read))
                using (var gz = new System.IO.Compression.GZipStream(cripto, System.IO.Compression.CompressionMode.Decompress))
                using (var saida = new MemoryStream())
                {
                    gz.CopyTo(saida);
                    return saida.ToArray();
                }
            }
        }

        public static Array Catalogo()
        {
            Assembly a = Carregar();
            Type cat = a.GetType("PeldaRel.App");
            // The field may be non-public, hence the wider binding flags.
            FieldInfo f = cat.GetField("Catalogo", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            return (Array)f.GetValue(null);
        }
    }

    public abstract class Proxy : IExternalCommand
    {
        protected abstract int Indice { get; }

        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // The catalogue is fetched again on every click. If the library file changed since
            // startup, the index points into the reloaded catalogue, so its order must stay the
            // same as the buttons'.
            object item = Real.Catalogo().GetValue(Indice);
            // CommandType must hold a Type that implements IExternalCommand and has a public
            // parameterless constructor. Otherwise the cast or the creation throws.
            Type tipoReal = (Type)item.GetType().GetField("CommandType").GetValue(item);
            var cmd = (IExternalCommand)Activator.CreateInstance(tipoReal);
            return cmd.Execute(data, ref message, elements);
        }
    }

    /// <summary>
    /// Revit reads the transaction mode from the registered class, which is this proxy. So every
    /// real command runs under Manual mode.
    /// </summary>
    [Autodesk.Revit.Attributes.Transaction(TransactionMode.Manual)] public sealed class Cmd00 : Proxy { protected override int Indice { get { return 0; } } }
    [Autodesk.Revit.Attributes.Transaction(TransactionMode.Manual)] public sealed class Cmd01 : Proxy { protected override int Indice { get { return 1; } } }
    [Autodesk.Revit.Attributes.Transaction(TransactionMode.Manual)] public sealed class Cmd02 : Proxy { protected override int Indice { get { return 2; } } }
    [Autodesk.Revit.Attributes.Transaction(TransactionMode.Manual)] public sealed class Cmd03 : Proxy { protected override int Indice { get { return 3; } } }
    [Autodesk.Revit.Attributes.Transaction(TransactionMode.Manual)] public sealed class Cmd04 : Proxy { protected override int Indice { get { return 4; } } }
    [Autodesk.Revit.Attributes.Transaction(TransactionMode.Manual)] public sealed class Cmd05 : Proxy { protected override int Indice { get { return 5; } } }
    [Autodesk.Revit.Attributes.Transaction(TransactionMode.Manual)] public sealed class Cmd06 : Proxy { protected override int Indice { get { return 6; } } }
    [Autodesk.Revit.Attributes.Transaction(TransactionMode.Manual)] public sealed class Cmd07 : Proxy { protected override int Indice { get { return 7; } } }
    [Autodesk.Revit.Attributes.Transaction(TransactionMode.Manual)] public sealed class Cmd08 : Proxy { protected override int Indice { get { return 8; } } }
    [Autodesk.Revit.Attributes.Transaction(TransactionMode.Manual)] public sealed class Cmd09 : Proxy { protected override int Indice { get { return 9; } } }
    [Autodesk.Revit.Attributes.Transaction(TransactionMode.Manual)] public sealed class Cmd10 : Proxy { protected override int Indice { get { return 10; } } }
    [Autodesk.Revit.Attributes.Transaction(TransactionMode.Manual)] public sealed class Cmd11 : Proxy { protected override int Indice { get { return 11; } } }
    [Autodesk.Revit.Attributes.Transaction(TransactionMode.Manual)] public sealed class Cmd12 : Proxy { protected override int Indice { get { return 12; } } }
    [Autodesk.Revit.Attributes.Transaction(TransactionMode.Manual)] public sealed class Cmd13 : Proxy { protected override int Indice { get { return 13; } } }
    [Autodesk.Revit.Attributes.Transaction(TransactionMode.Manual)] public sealed class Cmd14 : Proxy { protected override int Indice { get { return 14; } } }
    [Autodesk.Revit.Attributes.Transaction(TransactionMode.Manual)] public sealed class Cmd15 : Proxy { protected override int Indice { get { return 15; } } }
    [Autodesk.Revit.Attributes.Transaction(TransactionMode.Manual)] public sealed class Cmd16 : Proxy { protected override int Indice { get { return 16; } } }
    [Autodesk.Revit.Attributes.Transaction(TransactionMode.Manual)] public sealed class Cmd17 : Proxy { protected override int Indice { get { return 17; } } }
    [Autodesk.Revit.Attributes.Transaction(TransactionMode.Manual)] public sealed class Cmd18 : Proxy { protected override int Indice { get { return 18; } } }
    [Autodesk.Revit.Attributes.Transaction(TransactionMode.Manual)] public sealed class Cmd19 : Proxy { protected override int Indice { get { return 19; } } }
    [Autodesk.Revit.Attributes.Transaction(TransactionMode.Manual)] public sealed class Cmd20 : Proxy { protected override int Indice { get { return 20; } } }
    [Autodesk.Revit.Attributes.Transaction(TransactionMode.Manual)] public sealed class Cmd21 : Proxy { protected override int Indice { get { return 21; } } }
    [Autodesk.Revit.Attributes.Transaction(TransactionMode.Manual)] public sealed class Cmd22 : Proxy { protected override int Indice { get { return 22; } } }
    [Autodesk.Revit.Attributes.Transaction(TransactionMode.Manual)] public sealed class Cmd23 : Proxy { protected override int Indice { get { return 23; } } }
    [Autodesk.Revit.Attributes.Transaction(TransactionMode.Manual)] public sealed class Cmd24 : Proxy { protected override int Indice { get { return 24; } } }
    [Autodesk.Revit.Attributes.Transaction(TransactionMode.Manual)] public sealed class Cmd25 : Proxy { protected override int Indice { get { return 25; } } }
    [Autodesk.Revit.Attributes.Transaction(TransactionMode.Manual)] public sealed class Cmd26 : Proxy { protected override int Indice { get { return 26; } } }
    [Autodesk.Revit.Attributes.Transaction(TransactionMode.Manual)] public sealed class Cmd27 : Proxy { protected override int Indice { get { return 27; } } }
    [Autodesk.Revit.Attributes.Transaction(TransactionMode.Manual)] public sealed class Cmd28 : Proxy { protected override int Indice { get { return 28; } } }
    [Autodesk.Revit.Attributes.Transaction(TransactionMode.Manual)] public sealed class Cmd29 : Proxy { protected override int Indice { get { return 29; } } }
}
