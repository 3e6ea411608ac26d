// Programa de exemplo: faz o papel do host dos dockers (o CorelDRAW) e nada mais. Cria a aplicação do
// substituto do Corel (stubs/Corel.Interop.VGCore) com um documento aberto e mostra cada docker numa
// janela, criado como o host cria: new DockerUI(aplicação). Só roda no Windows (WPF); aqui, só compila.
using System;
using System.Collections.Generic;
using System.Windows;

namespace HostDeExemplo
{
    public static class Programa
    {
        [STAThread]
        public static void Main()
        {
            var corel = new Corel.Interop.VGCore.ApplicationClass();
            corel.CreateDocument();

            // Um docker por linha: o título da janela e como o host o cria.
            var dockers = new List<(string Titulo, Func<object, UIElement> Criar)>
            {
                ("IS Caixas", app => new NorbeTra.DockerUI(app)),
                ("IS Montagens", app => new TelroDor.DockerUI(app)),
                ("IS Orçamento", app => new SoltaLor.DockerUI(app)),
                ("IS Modelagem", app => new BridaRix.DockerUI(app)),
            };

            var aplicacao = new System.Windows.Application { ShutdownMode = ShutdownMode.OnLastWindowClose };
            aplicacao.Startup += (origem, argumentos) =>
            {
                for (int i = 0; i < dockers.Count; i++)
                {
                    new Window
                    {
                        Title = dockers[i].Titulo, Width = 380, Height = 720, Left = 20 + i * 400, Top = 20,
                        WindowStartupLocation = WindowStartupLocation.Manual, Content = dockers[i].Criar(corel)
                    }.Show();
                }
            };
            aplicacao.Run();
        }
    }
}
