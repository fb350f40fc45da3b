/*
 * Runs the QuataNor add-in the way Revit would, through the stub API: App.OnStartup builds panels
 * on the "NL Barramento" tab from the PeldaRel library next to the test assembly, and the CmdNN
 * commands return a result and a message. Several tests rename, overwrite or add files beside
 * PeldaRel.dll in the output folder and put them back in finally, so the tests of that class share
 * one file on disk. xUnit runs the tests of one class one at a time. The installer tests build a
 * small zip in a temporary folder and check how PeldaRelInstalador.Program.Instalar extracts it
 * into each version folder.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QuataNor;
using Xunit;

namespace Testes
{
    // O QuataNor como o Revit o usa, com o PeldaRel (stub) ao lado do QuataNor.dll.
    public class QuataNorTestes
    {
        /// <summary>
        /// This is the folder of the QuataNor assembly, where PeldaRel.dll and, in one test,
        /// PeldaRel.bin are looked for.
        /// </summary>
        private static readonly string Pasta = Path.GetDirectoryName(typeof(App).Assembly.Location);
        private static readonly string Dll = Path.Combine(Pasta, "PeldaRel.dll");

        /// <summary>
        /// Besides checking startup, this gets the tab's panels; GetRibbonPanels throws
        /// ArgumentException if startup never created the tab, so an empty array means the tab
        /// exists but has no panels.
        /// </summary>
        private static RibbonPanel[] Iniciar(UIControlledApplication app)
        {
            Assert.Equal(Result.Succeeded, new App().OnStartup(app));
            return app.GetRibbonPanels("NL Barramento").ToArray();
        }

        private static PushButton[] Botoes(RibbonPanel[] paineis)
        {
            // The items come back flattened in panel order, and Cast throws if any item is not a
            // PushButton.
            return paineis.SelectMany(p => p.GetItems()).Cast<PushButton>().ToArray();
        }

        [Fact]
        public void Partida_CriaPaineisPorNomeEBotoesDoCatalogo()
        {
            RibbonPanel[] paineis = Iniciar(new UIControlledApplication());
            // Contar e Verificar dividem "Seleção"; Início e Paleta sao os ganchos da biblioteca.
            Assert.Equal(new[] { "Seleção", "Ajuda", "Início", "Paleta" }, paineis.Select(p => p.Name));
            PushButton[] b = Botoes(paineis);
            Assert.Equal(new[] { "Contar", "Verificar", "Sobre" }, b.Select(x => x.ItemText));
            // The class names are numbered by catalog position, so the first entry becomes Cmd00
            // and the third Cmd02.
            Assert.Equal(new[] { "QuataNor.Cmd00", "QuataNor.Cmd01", "QuataNor.Cmd02" }, b.Select(x => x.ClassName));
            Assert.Equal(typeof(App).Assembly.Location, b[0].AssemblyName);
            Assert.Equal("Conta os elementos selecionados", b[0].ToolTip);
            Assert.NotNull(b[0].LargeImage);
            Assert.NotNull(b[0].Image);
            Assert.Null(b[2].LargeImage); // "sobre" nao tem arquivos em assets/
        }

        [Fact]
        public void Partida_ReusaAbaExistente()
        {
            var app = new UIControlledApplication();
            // The stub throws on a second CreateRibbonTab with the same name, so startup must cope
            // with an existing tab and still add all three buttons.
            app.CreateRibbonTab("NL Barramento");
            Assert.Equal(3, Botoes(Iniciar(app)).Length);
        }

        [Fact]
        public void Partida_SemBiblioteca_SucessoEAbaVazia()
        {
            // Moving the dll aside simulates a missing library: startup must still succeed and
            // leave the tab empty, and finally restores the file even when the assertion fails.
            File.Move(Dll, Dll + ".fora");
            try { Assert.Empty(Iniciar(new UIControlledApplication())); }
            finally { File.Move(Dll + ".fora", Dll); }
        }

        [Fact]
        public void Clique_CmdNN_DevolveResultadoEMensagemDaEntradaNN()
        {
            var selecao = new ElementSet();
            selecao.Insert(new object());
            selecao.Insert(new object());
            string mensagem = "";
            Assert.Equal(Result.Succeeded, new Cmd00().Execute(new ExternalCommandData(), ref mensagem, selecao));
            // The two objects inserted give Size 2, which the message reports.
            Assert.Equal("2 elemento(s) selecionado(s)", mensagem);
            mensagem = "";
            // An empty selection makes Cmd01 return Failed with its own message.
            Assert.Equal(Result.Failed, new Cmd01().Execute(new ExternalCommandData(), ref mensagem, new ElementSet()));
            Assert.Equal("Nada selecionado", mensagem);
        }

        [Fact]
        public void Carregar_PeldaRelBinVenceADll()
        {
            string bin = Path.Combine(Pasta, "PeldaRel.bin");
            byte[] original = File.ReadAllBytes(Dll);
            try
            {
                File.WriteAllBytes(bin, Cifrar(original));
                // If this dll were read, the three junk bytes would break loading, so getting
                // three buttons shows that the .bin is taken first.
                File.WriteAllBytes(Dll, new byte[] { 1, 2, 3 }); // a .dll ilegivel nem e lida
                Assert.Equal(3, Botoes(Iniciar(new UIControlledApplication())).Length);
            }
            finally
            {
                File.Delete(bin);
                // Rewriting the original bytes also changes the file's last write time.
                File.WriteAllBytes(Dll, original);
            }
        }

        [Fact]
        public void Carregar_DataDeEscritaMudada_CarregaDeNovo()
        {
            // As long as the dll's last write time stays the same, a second call returns the same
            // cached instance.
            var antes = Real.Carregar();
            Assert.Same(antes, Real.Carregar());
            // Qualquer mudanca conta, nao so uma data mais nova.
            File.SetLastWriteTimeUtc(Dll, File.GetLastWriteTimeUtc(Dll).AddMinutes(-5));
            Assert.NotSame(antes, Real.Carregar());
        }

        [Fact]
        public void Encerrar_Sucesso()
        {
            // Shutdown is called on a fresh application that never went through startup, and it
            // must still succeed.
            Assert.Equal(Result.Succeeded, new App().OnShutdown(new UIControlledApplication()));
        }

        // O formato do PeldaRel.bin, como no README: IV de 16 bytes, depois o AES (chave SHA-256 da
        // semente) do assembly em gzip.
        private static byte[] Cifrar(byte[] assembly)
        {
            var gz = new MemoryStream();
            // The using block ends right after the write, so the GZipStream is disposed and all
            // compressed data is flushed before gz.ToArray. ToArray still works on the closed
            // MemoryStream.
            using (var z = new GZipStream(gz, CompressionMode.Compress)) z.Write(assembly, 0, assembly.Length);
            using (var aes = Aes.Create())
            using (var sha = SHA256.Create())
            {
                // The key is the 32-byte SHA-256 of the UTF-8 seed, so this is AES-256; the test
                // passes only if this seed matches the one used when decrypting.
                aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes("<SEMENTE_DO_PACOTE>"));
                byte[] corpo = gz.ToArray();
                // Aes.Create makes a random 16-byte IV and defaults to CBC with PKCS7 padding, so
                // a 100-byte gzip body gives 16 + 112 = 128 bytes in all.
                return aes.IV.Concat(aes.CreateEncryptor().TransformFinalBlock(corpo, 0, corpo.Length)).ToArray();
            }
        }
    }

    public class InstaladorTestes
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own GUID folder and no
        /// files are shared.
        /// </summary>
        private readonly string raiz = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        private string Pacote()
        {
            // Each entry holds "novo " plus its own name, so the assertions can tell new content
            // from old and each entry from the others.
            string pacote = Path.Combine(raiz, "PeldaRel.zip");
            Directory.CreateDirectory(raiz);
            using (ZipArchive zip = ZipFile.Open(pacote, ZipArchiveMode.Create))
                foreach (string nome in new[] { "QuataNor.addin", "assets/contar-32.png" })
                    using (var w = new StreamWriter(zip.CreateEntry(nome).Open())) w.Write("novo " + nome);
            return pacote;
        }

        [Fact]
        public void Instalar_ExtraiEmCadaVersaoPorCimaDoAntigo()
        {
            string addins = Path.Combine(raiz, "Addins");
            Directory.CreateDirectory(Path.Combine(addins, "2025"));
            Directory.CreateDirectory(Path.Combine(addins, "2024"));
            // Only 2024 has an old file, which shows overwriting; 2025 shows extraction into an
            // empty version folder.
            File.WriteAllText(Path.Combine(addins, "2024", "QuataNor.addin"), "antigo");
            PeldaRelInstalador.Program.Instalar(Pacote(), addins);
            foreach (string versao in new[] { "2024", "2025" })
            {
                Assert.Equal("novo QuataNor.addin", File.ReadAllText(Path.Combine(addins, versao, "QuataNor.addin")));
                Assert.Equal("novo assets/contar-32.png", File.ReadAllText(Path.Combine(addins, versao, "assets", "contar-32.png")));
            }
            // This cleanup runs only when every assertion passed; after a failure the temporary
            // folder stays behind.
            Directory.Delete(raiz, true);
        }

        [Fact]
        public void Instalar_SemPacoteOuSemVersao_Falha()
        {
            string addins = Path.Combine(raiz, "Addins");
            Directory.CreateDirectory(addins);
            // Addins exists but has no version subfolder, so Instalar must throw
            // DirectoryNotFoundException.
            Assert.Throws<DirectoryNotFoundException>(() => PeldaRelInstalador.Program.Instalar(Pacote(), addins));
            Directory.CreateDirectory(Path.Combine(addins, "2025"));
            // With a version folder present, a zip path that does not exist must give
            // FileNotFoundException.
            Assert.Throws<FileNotFoundException>(() => PeldaRelInstalador.Program.Instalar(Path.Combine(raiz, "nada.zip"), addins));
            Directory.Delete(raiz, true);
        }
    }
}
