using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using BridaRix.Application.Interfaces;
using BridaRix.Domain.Projetos;

namespace BridaRix
{
    /// <summary>
    /// Coordenação do trabalho compartilhado: o add-in se marca como em uso nos
    /// arquivos abertos que pertencem a projetos e avisa quando mais alguém
    /// também os tem abertos.
    ///
    /// - Só observa: não altera o conteúdo de arquivo nenhum.
    /// - O ciclo roda a cada 5 s; a cada ~1 min o cache de "este arquivo é de
    ///   projeto?" é refeito.
    /// - A marca de cada arquivo é renovada de tempos em tempos para não expirar.
    /// - Tudo em silêncio: se algo falhar, o ciclo simplesmente não faz nada.
    /// - Roda na thread da interface (o timer é do WPF).
    /// - Ao encerrar, solta as marcas dos arquivos.
    /// </summary>
    public sealed class MonitorDeArquivosEmUso
    {
        private const int CicloEmSegundos = 5;

        private static MonitorDeArquivosEmUso _atual;

        private readonly IDocumentosDoCorelService _documentos;
        private readonly IProjetosService _projetos;
        private readonly IArquivosEmUsoService _emUso;
        private readonly DispatcherTimer _timer;

        private bool _ocupado;
        private int _ciclos;
        private readonly Dictionary<string, DateTime> _marcados = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, bool> _ehDeProjeto = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        private MonitorDeArquivosEmUso(IDocumentosDoCorelService documentos, IProjetosService projetos, IArquivosEmUsoService emUso)
        {
            _documentos = documentos;
            _projetos = projetos;
            _emUso = emUso;
            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(CicloEmSegundos) };
            _timer.Tick += (s, e) => Ciclo();
            // Releasing the marks on shutdown means other computers stop seeing this one as a user
            // as soon as the application closes, without waiting for the marks to expire.
            Dispatcher.CurrentDispatcher.ShutdownStarted += (s, e) => DesmarcarTodos();
        }

        public static void Iniciar(Corel.Interop.VGCore.Application corelApp)
        {
            // Only one monitor exists per process; a failed start leaves the field null so a later
            // call can try again.
            if (_atual != null || corelApp == null) return;
            try
            {
                var diretorio = new DiretorioDeTrabalhoService();
                _atual = new MonitorDeArquivosEmUso(
                    new DocumentosDoCorelService(corelApp),
                    new ProjetosService(diretorio),
                    new ArquivosEmUsoService());
                _atual._timer.Start();
            }
            catch
            {
                _atual = null;
            }
        }

        private void Ciclo()
        {
            // The timer ticks on the UI thread, but a conflict message box pumps messages and lets
            // later ticks run inside this one; the flag makes those nested ticks return at once.
            if (_ocupado) return;
            _ocupado = true;
            try
            {
                _ciclos++;
                // Every 12 ticks of 5 s (60 s) the project cache is dropped, so a file moved into
                // or out of a project is re-evaluated from disk within about a minute.
                if (_ciclos % 12 == 0) _ehDeProjeto.Clear(); // refaz o cache do disco a cada ~1 min

                var abertos = _documentos.ListarDocumentosAbertos();
                if (abertos == null) return;

                var deProjeto = new HashSet<string>(abertos.Where(EhDeProjeto), StringComparer.OrdinalIgnoreCase);

                // soltou o que não está mais aberto (inclusive por fechar o Corel)
                foreach (var anterior in _marcados.Keys.ToList())
                {
                    // Keys are compared ignoring case in both collections, so a path reported with
                    // different casing still counts as the same open file.
                    if (deProjeto.Contains(anterior)) continue;
                    _marcados.Remove(anterior);
                    try { _emUso.DesmarcarEmUso(anterior); } catch { }
                }

                // marca o que está aberto (e, de tempos em tempos, renova a marca para ela não expirar)
                var agora = DateTime.UtcNow;
                foreach (var arquivo in deProjeto)
                {
                    DateTime ultimaMarca;
                    if (!_marcados.TryGetValue(arquivo, out ultimaMarca))
                    {
                        // antes de marcar olha quem mais tem o arquivo aberto
                        var outros = _emUso.ObterOutrosUsuarios(arquivo);
                        if (TentarMarcar(arquivo))
                        {
                            // The file is recorded only when the mark succeeded; on failure it
                            // stays unrecorded and the next tick tries again, warning again if
                            // others still have it.
                            _marcados[arquivo] = agora;
                            if (outros.Count > 0) AvisarConflito(arquivo, outros);
                        }
                    }
                    else if (agora - ultimaMarca >= ArquivosEmUsoService.IntervaloDeRenovacao)
                    {
                        // A failed renewal keeps the old timestamp, so renewal is retried on every
                        // tick until it works.
                        if (TentarMarcar(arquivo)) _marcados[arquivo] = agora;
                    }
                }
            }
            catch
            {
                // monitor é recurso extra - nunca pode atrapalhar o Corel
            }
            finally
            {
                _ocupado = false;
            }
        }

        private bool EhDeProjeto(string caminho)
        {
            bool cached;
            // Both positive and negative answers are cached, so files outside projects cost a
            // single lookup per cache period.
            if (_ehDeProjeto.TryGetValue(caminho, out cached)) return cached;
            var resolvido = _projetos.ResolverProjetoDoArquivo(caminho) != null;
            _ehDeProjeto[caminho] = resolvido;
            return resolvido;
        }

        private bool TentarMarcar(string arquivo)
        {
            try { _emUso.MarcarEmUso(arquivo); return true; }
            catch { return false; }
        }

        private static void AvisarConflito(string arquivo, IList<MarcaDeUso> outros)
        {
            var quem = string.Join("\n", outros.Select(o => "  • " + o.Descricao()));
            MessageBox.Show(
                "Atenção: este arquivo também está aberto em outro computador:\n\n" +
                System.IO.Path.GetFileName(arquivo) + "\n\n" + quem + "\n\n" +
                "Se os dois salvarem, o último a salvar substitui o trabalho do outro. " +
                "Combine com quem está usando antes de alterar (ou salve com outro nome).",
                "BridaRix - Arquivo em uso", MessageBoxButton.OK, MessageBoxImage.Exclamation);
        }

        private void DesmarcarTodos()
        {
            foreach (var arquivo in _marcados.Keys.ToList())
            {
                try { _emUso.DesmarcarEmUso(arquivo); } catch { }
            }
            _marcados.Clear();
        }
    }
}
