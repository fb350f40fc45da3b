// Stand-in (stub) do Revit: faz so a parte dele. Le o manifesto .addin, carrega o add-in, chama
// OnStartup, lista a faixa, clica os botoes cujos ids vem depois do manifesto e chama OnShutdown.
// Uso: RevitHost.exe <arquivo.addin> [id do botao ...]
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Windows.Media.Imaging;

namespace RevitHost
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            string manifesto = Path.GetFullPath(args[0]);
            // Only the first AddIn entry whose Type is Application is loaded, and First throws if
            // there is none; Revit instead loads every AddIn entry in the manifest, Command
            // entries included.
            XElement addin = XDocument.Load(manifesto).Descendants("AddIn").First(a => (string)a.Attribute("Type") == "Application");
            string dll = Path.Combine(Path.GetDirectoryName(manifesto), (string)addin.Element("Assembly"));
            var externa = (IExternalApplication)Assembly.LoadFrom(dll).CreateInstance((string)addin.Element("FullClassName"));

            var app = new UIControlledApplication();
            Console.WriteLine("OnStartup: " + externa.OnStartup(app));
            foreach (string aba in app.Abas)
            {
                Console.WriteLine("Aba: " + aba);
                foreach (RibbonPanel painel in app.GetRibbonPanels(aba))
                {
                    Console.WriteLine("  Painel: " + painel.Name);
                    foreach (PushButton b in painel.GetItems().OfType<PushButton>())
                        Console.WriteLine("    {0} | {1} | {2} | {3} | 32px: {4} | 16px: {5}", b.Name, b.ItemText,
                                          b.ToolTip, b.ClassName, Tamanho(b.LargeImage), Tamanho(b.Image));
                }
            }

            foreach (string id in args.Skip(1))
            {
                PushButton b = app.Abas.SelectMany(app.GetRibbonPanels).SelectMany(p => p.GetItems())
                                  .OfType<PushButton>().FirstOrDefault(x => x.Name == id);
                if (b == null) { Console.WriteLine("Clique " + id + ": botao inexistente"); continue; }
                var cmd = (IExternalCommand)Assembly.LoadFrom(b.AssemblyName).CreateInstance(b.ClassName);
                string mensagem = "";
                Result r = cmd.Execute(new ExternalCommandData(), ref mensagem, new ElementSet());
                Console.WriteLine("Clique " + id + ": " + r + " | " + mensagem);
            }

            Console.WriteLine("OnShutdown: " + externa.OnShutdown(app));
            return 0;
        }

        private static string Tamanho(System.Windows.Media.ImageSource imagem)
        {
            var bmp = imagem as BitmapImage;
            return bmp == null ? "nao" : bmp.PixelWidth + "x" + bmp.PixelHeight;
        }
    }
}
