// Stand-in (stub) do PeldaRel, a biblioteca que o QuataNor carrega e que e distribuida a parte:
// um catalogo de tres comandos e os ganchos Inicio e Paleta, escritos a partir do que o App le.
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace PeldaRel
{
    public sealed class Entrada
    {
        public string Id, Label, Panel, Icon, Hint;
        public Type CommandType;
    }

    public static class App
    {
        private static readonly Entrada[] Catalogo =
        {
            new Entrada { Id = "Contar", Label = "Contar", Panel = "Seleção", Icon = "contar",
                          Hint = "Conta os elementos selecionados", CommandType = typeof(Contar) },
            new Entrada { Id = "Verificar", Label = "Verificar", Panel = "Seleção", Icon = "verificar",
                          Hint = "Falha quando nada está selecionado", CommandType = typeof(Verificar) },
            new Entrada { Id = "Sobre", Label = "Sobre", Panel = "Ajuda", Icon = "sobre",
                          Hint = "Versão do PeldaRel", CommandType = typeof(Sobre) },
        };
    }

    public sealed class Contar : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            message = elements.Size + " elemento(s) selecionado(s)";
            return Result.Succeeded;
        }
    }

    public sealed class Verificar : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (elements.Size > 0) return Result.Succeeded;
            message = "Nada selecionado";
            return Result.Failed;
        }
    }

    public sealed class Sobre : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            message = "PeldaRel " + typeof(Sobre).Assembly.GetName().Version;
            return Result.Cancelled;
        }
    }

    // Os ganchos deixam cada um um painel vazio na aba, que a listagem do RevitHost mostra.
    public static class Inicio
    {
        public static void Registrar(UIControlledApplication app) { app.CreateRibbonPanel("NL Barramento", "Início"); }
    }

    public static class Paleta
    {
        public static void Registrar(UIControlledApplication app) { app.CreateRibbonPanel("NL Barramento", "Paleta"); }
    }
}
