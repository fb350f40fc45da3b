// Stand-in (stub) da API do Revit, que nao existe nestas maquinas: so os membros que o QuataNor,
// o PeldaRel e o RevitHost chamam. Traz tambem os tipos de imagem do WPF que a faixa do Revit
// recebe, porque o WPF nao existe no Mono.
using System;
using System.Collections.Generic;
using System.IO;

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual, ReadOnly }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { Mode = mode; }
        public TransactionMode Mode { get; private set; }
    }
}

namespace Autodesk.Revit.DB
{
    public class ElementSet
    {
        private readonly List<object> itens = new List<object>();
        public int Size { get { return itens.Count; } }
        public bool Insert(object elemento) { itens.Add(elemento); return true; }
    }
}

namespace Autodesk.Revit.UI
{
    using Autodesk.Revit.DB;
    using System.Windows.Media;

    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public class ExternalCommandData { }

    public class UIControlledApplication
    {
        private readonly Dictionary<string, List<RibbonPanel>> abas = new Dictionary<string, List<RibbonPanel>>();

        // So do stand-in: os nomes das abas, para o RevitHost listar a faixa.
        public IEnumerable<string> Abas { get { return abas.Keys; } }

        public void CreateRibbonTab(string tabName)
        {
            if (abas.ContainsKey(tabName)) throw new ArgumentException("A aba ja existe: " + tabName);
            abas.Add(tabName, new List<RibbonPanel>());
        }

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            // This stub accepts a panel name that already exists in the tab and adds it a second
            // time, whereas Revit throws ArgumentException for a duplicate panel name.
            var painel = new RibbonPanel(panelName);
            GetRibbonPanels(tabName).Add(painel);
            return painel;
        }

        public List<RibbonPanel> GetRibbonPanels(string tabName)
        {
            List<RibbonPanel> paineis;
            if (!abas.TryGetValue(tabName, out paineis)) throw new ArgumentException("Aba inexistente: " + tabName);
            return paineis;
        }
    }

    public class RibbonPanel
    {
        private readonly List<RibbonItem> itens = new List<RibbonItem>();
        internal RibbonPanel(string nome) { Name = nome; }
        public string Name { get; private set; }
        public IList<RibbonItem> GetItems() { return itens; }

        public RibbonItem AddItem(RibbonItemData itemData)
        {
            // Any item data other than PushButtonData fails this cast with InvalidCastException in
            // this stub, while Revit also accepts other kinds of ribbon item data.
            var dados = (PushButtonData)itemData;
            var botao = new PushButton
            {
                Name = dados.Name, ItemText = dados.Text, ToolTip = dados.ToolTip,
                AssemblyName = dados.AssemblyName, ClassName = dados.ClassName
            };
            itens.Add(botao);
            return botao;
        }
    }

    public abstract class RibbonItemData
    {
        public string Name { get; protected set; }
        public string Text { get; protected set; }
        public string ToolTip { get; set; }
    }

    public class PushButtonData : RibbonItemData
    {
        public PushButtonData(string name, string text, string assemblyName, string className)
        {
            Name = name; Text = text; AssemblyName = assemblyName; ClassName = className;
        }
        public string AssemblyName { get; private set; }
        public string ClassName { get; private set; }
    }

    public abstract class RibbonItem
    {
        public string Name { get; internal set; }
        public string ItemText { get; set; }
        public string ToolTip { get; set; }
    }

    public class PushButton : RibbonItem
    {
        public string AssemblyName { get; internal set; }
        public string ClassName { get; internal set; }
        public ImageSource LargeImage { get; set; }
        public ImageSource Image { get; set; }
    }
}

namespace System.Windows.Media
{
    public abstract class ImageSource { }
}

namespace System.Windows.Media.Imaging
{
    public enum BitmapCacheOption { Default, OnDemand, OnLoad, None }

    public class BitmapImage : ImageSource
    {
        public BitmapCacheOption CacheOption { get; set; }
        public Uri UriSource { get; set; }
        public int PixelWidth { get; private set; }
        public int PixelHeight { get; private set; }

        public void BeginInit() { }

        // Com OnLoad le e decodifica o arquivo aqui, sem deixa-lo aberto; dados que nao sao
        // imagem lancam, como no WPF.
        public void EndInit()
        {
            if (CacheOption != BitmapCacheOption.OnLoad) return;
            using (var fluxo = new MemoryStream(File.ReadAllBytes(UriSource.LocalPath)))
            using (var imagem = System.Drawing.Image.FromStream(fluxo))
            {
                PixelWidth = imagem.Width;
                PixelHeight = imagem.Height;
            }
        }

        // Tudo aqui roda numa thread so; congelar nao tem o que fazer.
        public void Freeze() { }
    }
}
